using System;
using System.IO;
using System.Text;

namespace CPhyScopeDecoderRPC
{
    /// <summary>
    /// Packs RPC arguments into a request body and reads values back out of a response body. The
    /// values follow each other with no type tags, integers little-endian: Int32 and Single take 4
    /// bytes, Double 8; a String is an Int32 byte count and its UTF-8 bytes, a byte[] an Int32
    /// count and the bytes, an Int32[] an Int32 count and 4 bytes each, an Int64[] or Double[] an
    /// Int32 count and 8 bytes each.
    /// </summary>
    public static class Marshal
    {
        /// <summary>
        /// Returns the number of bytes packed, or -1 when an argument has a type that is not handled.
        /// </summary>
        public static int MarshalArgs<T1>(T1 arg1, out byte[] data)
        {
            return Pack(out data, arg1);
        }

        public static int MarshalArgs<T1, T2>(T1 arg1, T2 arg2, out byte[] data)
        {
            return Pack(out data, arg1, arg2);
        }

        public static int MarshalArgs<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3, out byte[] data)
        {
            return Pack(out data, arg1, arg2, arg3);
        }

        /// <summary>
        /// Returns the number of bytes read, or -1 when the data is null or too short or a type is
        /// not handled. Values that were not reached keep what they had.
        /// </summary>
        public static int ParseArgs<T1>(byte[] data, ref T1 arg1)
        {
            BinaryReader reader = Reader(data);
            return Read(reader, ref arg1) ? (int)reader.BaseStream.Position : -1;
        }

        public static int ParseArgs<T1, T2>(byte[] data, ref T1 arg1, ref T2 arg2)
        {
            BinaryReader reader = Reader(data);
            return Read(reader, ref arg1) && Read(reader, ref arg2) ? (int)reader.BaseStream.Position : -1;
        }

        public static int ParseArgs<T1, T2, T3>(byte[] data, ref T1 arg1, ref T2 arg2, ref T3 arg3)
        {
            BinaryReader reader = Reader(data);
            return Read(reader, ref arg1) && Read(reader, ref arg2) && Read(reader, ref arg3)
                ? (int)reader.BaseStream.Position : -1;
        }

        private static int Pack(out byte[] data, params object[] args)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            data = null;

            foreach (object arg in args)
            {
                if (arg is int)
                    writer.Write((int)arg);
                else if (arg is float)
                    writer.Write((float)arg);
                else if (arg is double)
                    writer.Write((double)arg);
                else if (arg is string)
                    WriteBytes(writer, Encoding.UTF8.GetBytes((string)arg));
                else if (arg is byte[])
                    WriteBytes(writer, (byte[])arg);
                else if (arg is int[])
                {
                    writer.Write(((int[])arg).Length);
                    foreach (int value in (int[])arg)
                        writer.Write(value);
                }
                else if (arg is long[])
                {
                    writer.Write(((long[])arg).Length);
                    foreach (long value in (long[])arg)
                        writer.Write(value);
                }
                else if (arg is double[])
                {
                    writer.Write(((double[])arg).Length);
                    foreach (double value in (double[])arg)
                        writer.Write(value);
                }
                else
                    return -1;
            }

            data = stream.ToArray();
            return data.Length;
        }

        private static void WriteBytes(BinaryWriter writer, byte[] bytes)
        {
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static BinaryReader Reader(byte[] data)
        {
            return data == null ? null : new BinaryReader(new MemoryStream(data));
        }

        private static bool Read<T>(BinaryReader reader, ref T value)
        {
            Type type = typeof(T);
            object result;

            if (reader == null)
                return false;
            try
            {
                if (type == typeof(int))
                    result = reader.ReadInt32();
                else if (type == typeof(float))
                    result = reader.ReadSingle();
                else if (type == typeof(double))
                    result = reader.ReadDouble();
                else if (type == typeof(string))
                    result = Encoding.UTF8.GetString(reader.ReadBytes(ReadCount(reader, 1)));
                else if (type == typeof(byte[]))
                    result = reader.ReadBytes(ReadCount(reader, 1));
                else if (type == typeof(int[]))
                {
                    int[] values = new int[ReadCount(reader, 4)];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = reader.ReadInt32();
                    result = values;
                }
                else if (type == typeof(long[]))
                {
                    long[] values = new long[ReadCount(reader, 8)];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = reader.ReadInt64();
                    result = values;
                }
                else if (type == typeof(double[]))
                {
                    double[] values = new double[ReadCount(reader, 8)];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = reader.ReadDouble();
                    result = values;
                }
                else
                    return false;
            }
            catch (EndOfStreamException)
            {
                return false;
            }

            value = (T)result;
            return true;
        }

        /// <summary>
        /// Reads an element count and checks that that many elements of the given size are left.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int size)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > (reader.BaseStream.Length - reader.BaseStream.Position) / size)
                throw new EndOfStreamException();
            return count;
        }
    }
}
