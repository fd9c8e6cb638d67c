/*
 * Tests Marshal's wire format. They check the exact bytes for each handled type and the round trip
 * back through ParseArgs. They also check the negative returns for an unhandled type, null data,
 * data too short, and a count larger than what is left.
 */
using System;
using CPhyScopeDecoderRPC;
using Xunit;

namespace CPhyScopeDecoderRPC.Tests
{
    public class MarshalTests
    {
        [Fact]
        public void PacksEachTypeInWireFormatAndReadsItBack()
        {
            byte[] data;
            // 7 takes 4 bytes. "aé" takes a 4-byte count plus 3 UTF-8 bytes, since é takes two.
            // The int array takes a 4-byte count plus 2 × 4 bytes. 4 + 7 + 12 = 23, and -1 appears
            // as four 0xFF bytes.
            Assert.Equal(23, Marshal.MarshalArgs(7, "aé", new int[] { -1, 2 }, out data));
            Assert.Equal(new byte[] { 7, 0, 0, 0, 3, 0, 0, 0, (byte)'a', 0xC3, 0xA9,
                2, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 2, 0, 0, 0 }, data);
            int i = 0;
            string s = "";
            int[] a = null;
            Assert.Equal(23, Marshal.ParseArgs(data, ref i, ref s, ref a));
            Assert.Equal(7, i);
            Assert.Equal("aé", s);
            Assert.Equal(new int[] { -1, 2 }, a);

            // 4 (float) + 8 (double) + 4 (count) + 1 (byte) = 17. Byte 12 is the count's low byte
            // and byte 16 is the 9.
            Assert.Equal(17, Marshal.MarshalArgs(1.5f, 2.5, new byte[] { 9 }, out data));
            byte[] expected = new byte[17];
            BitConverter.GetBytes(1.5f).CopyTo(expected, 0);
            BitConverter.GetBytes(2.5).CopyTo(expected, 4);
            expected[12] = 1;
            expected[16] = 9;
            Assert.Equal(expected, data);
            float f = 0;
            double d = 0;
            byte[] b = null;
            Assert.Equal(17, Marshal.ParseArgs(data, ref f, ref d, ref b));
            Assert.Equal(1.5f, f);
            Assert.Equal(2.5, d);
            Assert.Equal(new byte[] { 9 }, b);
        }

        [Fact]
        public void RefusesUnhandledTypesAndNullOrShortData()
        {
            byte[] data;
            Assert.True(Marshal.MarshalArgs<int, long>(1, 2L, out data) < 0);

            int i = 5;
            string s = "old";
            Assert.True(Marshal.ParseArgs(null, ref i) < 0);
            // Two bytes are too few for an Int32, so the read hits the end of the stream.
            Assert.True(Marshal.ParseArgs(new byte[] { 1, 0 }, ref i) < 0);
            long l = 0;
            // Read handles no long, so even a full 8 bytes fail.
            Assert.True(Marshal.ParseArgs(new byte[8], ref l) < 0);
            // The string claims 9 bytes where 1 is left: i is read, s keeps its value.
            Assert.True(Marshal.ParseArgs(new byte[] { 3, 0, 0, 0, 9, 0, 0, 0, 65 }, ref i, ref s) < 0);
            Assert.Equal(3, i);
            Assert.Equal("old", s);
        }
    }
}
