// A stand-in for the C-PHY scope decoder program, the RPC server that drives a real oscilloscope
// and that these machines lack. It is not the decoder: it keeps its settings and a small synthetic
// trace in memory and answers the commands of CPSDRPC from them, so that the library and
// CPhyScopeDecoderRPCTest can run against it. Start it with an optional port (default 3333).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CPhyScopeDecoderRPC;

namespace CPhyScopeDecoderStub
{
    public class Stub
    {
        // Each setting is kept as the request body that set it, by command code.
        private Dictionary<int, byte[]> settings = new Dictionary<int, byte[]>();
        // 0 until the first acquisition is enabled.
        private int state = 0;
        private List<Dictionary<string, string>> frames = new List<Dictionary<string, string>>();
        private List<Dictionary<string, string>> packets = new List<Dictionary<string, string>>();

        public static void Main(string[] args)
        {
            TcpListener listener = Listen(args.Length > 0 ? Int32.Parse(args[0]) : 3333);
            Console.WriteLine("Decoder stand-in listening on " + listener.LocalEndpoint);
            new Stub().Serve(listener);
        }

        public static TcpListener Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return listener;
        }

        /// <summary>
        /// Serves one client at a time, until the listener is stopped.
        /// </summary>
        public void Serve(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    BinaryReader reader = new BinaryReader(client.GetStream());
                    BinaryWriter writer = new BinaryWriter(client.GetStream());
                    try
                    {
                        while (true)
                        {
                            int code = reader.ReadInt32();
                            byte[] req = reader.ReadBytes(reader.ReadInt32());
                            byte[] payload = null;
                            byte[] resp;
                            string errMsg = "";
                            int res;
                            try
                            {
                                res = this.Handle(code, req, ref payload);
                            }
                            catch (Exception e)
                            {
                                res = -1;
                                payload = null;
                                errMsg = e.Message;
                            }

                            // A query answers with its payload before the two texts.
                            string statusMsg = String.Format("Command {0} {1}", code, res < 0 ? "failed" : "done");
                            if (payload == null)
                                Marshal.MarshalArgs(errMsg, statusMsg, out resp);
                            else
                                Marshal.MarshalArgs(payload, errMsg, statusMsg, out resp);
                            writer.Write(res);
                            writer.Write(resp.Length);
                            writer.Write(resp);
                            writer.Flush();
                        }
                    }
                    catch (IOException)
                    {
                        // The client has gone; wait for the next one.
                    }
                }
            }
        }

        private int Handle(int code, byte[] req, ref byte[] payload)
        {
            int n = 0, m = 0;
            string s = "";

            switch (code)
            {
                case CPSDRPC.CPSD_SET_FILTER:
                    Conditions(Arg<string>(req));
                    this.settings[code] = req;
                    return 0;
                case CPSDRPC.CPSD_FastAcq_Daisychain:
                case CPSDRPC.CPSD_FastAcq_Samplerate:
                case CPSDRPC.CPSD_HorizScale:
                case CPSDRPC.CPSD_AcquireMaxPoints:
                case CPSDRPC.CPSD_SET_MIN_PKT_ANALYZE:
                case CPSDRPC.CPSD_SET_MIN_MAX_PKT_DISPLAY:
                case CPSDRPC.CPSD_SET_MIN_PKT:
                case CPSDRPC.CS_SET_INT32:
                case CPSDRPC.CS_SET_INT64:
                case CPSDRPC.CS_SET_REAL64:
                    this.settings[code] = req;
                    return 0;
                case CPSDRPC.CPSD_FSdaisychainAcquired:
                    return this.Setting<int>(CPSDRPC.CPSD_FastAcq_Daisychain);
                case CPSDRPC.CPSD_QuerySamplerate:
                    Marshal.MarshalArgs(this.Setting<double>(CPSDRPC.CPSD_FastAcq_Samplerate), out payload);
                    return 0;
                case CPSDRPC.CPSD_QueryHorizScale:
                    return this.Setting<int>(CPSDRPC.CPSD_HorizScale);
                case CPSDRPC.CPSD_QueryHorizWin:
                    return this.Setting<int>(CPSDRPC.CPSD_HorizScale) * 10;
                case CPSDRPC.CPSD_QueryNumPts:
                    return this.Setting<int>(CPSDRPC.CPSD_AcquireMaxPoints);
                case CPSDRPC.CS_GET_INT32:
                    Marshal.MarshalArgs(this.Setting<int[]>(CPSDRPC.CS_SET_INT32), out payload);
                    return 0;
                case CPSDRPC.CS_GET_INT64:
                    Marshal.MarshalArgs(this.Setting<long[]>(CPSDRPC.CS_SET_INT64), out payload);
                    return 0;
                case CPSDRPC.CS_FREQ:
                    Marshal.MarshalArgs(this.Setting<double[]>(CPSDRPC.CS_SET_REAL64), out payload);
                    return 0;

                case CPSDRPC.CPSD_ENABLE_ACQUIRE:
                    this.state = CPSDRPC.CPSD_STATE_WAIT_ACQUIRE;
                    return 0;
                case CPSDRPC.CPSD_CPSDSTATE:
                    // Each read moves an acquisition one state on, WAIT_ACQUIRE, UPLOAD, DISASM,
                    // then AVAIL, when the trace is there.
                    n = this.state;
                    if (n == CPSDRPC.CPSD_STATE_WAIT_ACQUIRE)
                        this.state = CPSDRPC.CPSD_STATE_UPLOAD;
                    else if (n == CPSDRPC.CPSD_STATE_UPLOAD)
                        this.state = CPSDRPC.CPSD_STATE_DISASM;
                    else if (n == CPSDRPC.CPSD_STATE_DISASM)
                        this.Acquire();
                    return n;

                case CPSDRPC.CPSD_GET_NUM_FRAMES:
                    return this.frames.Count;
                case CPSDRPC.CPSD_GET_NUM_PKTS:
                    return this.packets.Count;
                case CPSDRPC.CPSD_GET_FRAME_HEADER:
                    Check(Marshal.ParseArgs(req, ref n, ref s));
                    Marshal.MarshalArgs(Field(this.frames, n - 1, s), out payload);
                    return 0;
                case CPSDRPC.CPSD_GET_PACKET_PARAM:
                    Check(Marshal.ParseArgs(req, ref n, ref s));
                    Marshal.MarshalArgs(Field(this.packets, n, s), out payload);
                    return 0;
                case CPSDRPC.CPSD_GET_MODIFIED_FIRST_PKT:
                    return Int32.Parse(Field(this.frames, Arg<int>(req) - 1, "FirstPkt"));
                case CPSDRPC.CPSD_SET_FRAME_EXPORT:
                    Check(Marshal.ParseArgs(req, ref n, ref s));
                    WriteBmp(ToPath(s), Int32.Parse(Field(this.frames, n - 1, "HAct")),
                        Int32.Parse(Field(this.frames, n - 1, "VAct")));
                    return 0;
                case CPSDRPC.CPSD_GET_FILTER_NUM:
                    return this.Filtered(0, this.packets.Count).Count();
                case CPSDRPC.CPSD_FILTER_EXPORT_CSV:
                    // Packets from the first up to, not including, the last.
                    Check(Marshal.ParseArgs(req, ref n, ref m, ref s));
                    string[] columns = { "PktLen", "ECCOk", "CRCOk" };
                    File.WriteAllLines(ToPath(s), new string[] { "Pkt," + String.Join(",", columns) }.Concat(
                        this.Filtered(n, m).Select(i => i + "," + String.Join(",", columns.Select(c => this.packets[i][c])))));
                    return 0;

                case CPSDRPC.CPSD_CFG_SAVE:
                    File.WriteAllLines(ToPath(Arg<string>(req)),
                        this.settings.Select(p => p.Key + " " + Convert.ToBase64String(p.Value)));
                    return 0;
                case CPSDRPC.CPSD_CFG_LOAD:
                    this.settings = File.ReadAllLines(ToPath(Arg<string>(req))).Select(l => l.Split(' '))
                        .ToDictionary(w => Int32.Parse(w[0]), w => Convert.FromBase64String(w[1]));
                    return 0;
                case CPSDRPC.CPSD_TRACE_SAVE:
                    File.WriteAllLines(ToPath(Arg<string>(req)),
                        this.frames.Select(f => Record("F", f)).Concat(this.packets.Select(p => Record("P", p))));
                    return 0;
                case CPSDRPC.CPSD_TRACE_LOAD:
                    string[] lines = File.ReadAllLines(ToPath(Arg<string>(req)));
                    this.frames = Records(lines, "F");
                    this.packets = Records(lines, "P");
                    this.state = CPSDRPC.CPSD_STATE_AVAIL;
                    return 0;

                default:
                    throw new ArgumentException("Unknown command code " + code);
            }
        }

        /// <summary>
        /// The synthetic trace: three frames of six packets, some with a failed ECC or CRC check.
        /// </summary>
        private void Acquire()
        {
            this.state = CPSDRPC.CPSD_STATE_AVAIL;
            this.frames.Clear();
            this.packets.Clear();
            for (int frame = 0; frame < 3; frame++)
            {
                int width = 64 + 16 * frame;
                this.frames.Add(new Dictionary<string, string> { { "HAct", width.ToString() },
                    { "VAct", "48" }, { "FirstPkt", this.packets.Count.ToString() } });
                for (int i = 0; i < 6; i++)
                {
                    int pkt = this.packets.Count;
                    this.packets.Add(new Dictionary<string, string> { { "PktLen", (i == 0 ? 4 : width * 3).ToString() },
                        { "ECCOk", pkt % 5 == 4 ? "Error" : "Ok" }, { "CRCOk", pkt % 7 == 5 ? "Error" : "Ok" } });
                }
            }
        }

        private T Setting<T>(int code)
        {
            if (!this.settings.ContainsKey(code))
                throw new ArgumentException("Nothing was set by command " + code);
            return Arg<T>(this.settings[code]);
        }

        private static T Arg<T>(byte[] req)
        {
            T value = default(T);
            Check(Marshal.ParseArgs(req, ref value));
            return value;
        }

        private static void Check(int parsed)
        {
            if (parsed < 0)
                throw new ArgumentException("The arguments could not be read");
        }

        private static string Field(List<Dictionary<string, string>> records, int index, string name)
        {
            string value;
            if (index < 0 || index >= records.Count)
                throw new ArgumentException("No frame or packet at " + index);
            if (!records[index].TryGetValue(name, out value))
                throw new ArgumentException("Unknown field " + name);
            return value;
        }

        /// <summary>
        /// The packets from first up to, not including, last that the filter keeps.
        /// </summary>
        private IEnumerable<int> Filtered(int first, int last)
        {
            List<string[]> conditions = Conditions(this.settings.ContainsKey(CPSDRPC.CPSD_SET_FILTER)
                ? this.Setting<string>(CPSDRPC.CPSD_SET_FILTER) : "");
            if (first < 0 || last > this.packets.Count || first > last)
                throw new ArgumentException("No packets from " + first + " to " + last);
            return Enumerable.Range(first, last - first).Where(i => Match(this.packets[i], conditions));
        }

        /// <summary>
        /// A filter is lines of "IF|AND|OR field ==|!= value", taken in order.
        /// </summary>
        private static List<string[]> Conditions(string filter)
        {
            List<string[]> conditions = new List<string[]>();
            foreach (string line in filter.Split('\n'))
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words.Length != 4 || !new string[] { "IF", "AND", "OR" }.Contains(words[0])
                    || (words[2] != "==" && words[2] != "!="))
                    throw new ArgumentException("Bad filter line: " + line);
                conditions.Add(words);
            }
            return conditions;
        }

        private static bool Match(Dictionary<string, string> packet, List<string[]> conditions)
        {
            bool keep = true;
            foreach (string[] condition in conditions)
            {
                string value;
                bool met = packet.TryGetValue(condition[1], out value) && (value == condition[3]) == (condition[2] == "==");
                keep = condition[0] == "AND" ? keep && met : condition[0] == "OR" ? keep || met : met;
            }
            return keep;
        }

        private static string Record(string kind, Dictionary<string, string> record)
        {
            return kind + "\t" + String.Join("\t", record.Select(p => p.Key + "=" + p.Value));
        }

        private static List<Dictionary<string, string>> Records(string[] lines, string kind)
        {
            return lines.Select(l => l.Split('\t')).Where(w => w[0] == kind)
                .Select(w => w.Skip(1).Select(f => f.Split('=')).ToDictionary(f => f[0], f => f[1])).ToList();
        }

        /// <summary>
        /// Clients send Windows paths: a backslash is taken as the directory separator.
        /// </summary>
        private static string ToPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// A blank (black) 24-bit BMP of the given size.
        /// </summary>
        private static void WriteBmp(string path, int width, int height)
        {
            int size = ((width * 3 + 3) & ~3) * height;
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(new byte[] { (byte)'B', (byte)'M' });
                writer.Write(54 + size);
                writer.Write(0);
                writer.Write(54);
                writer.Write(40);
                writer.Write(width);
                writer.Write(height);
                writer.Write((short)1);
                writer.Write((short)24);
                writer.Write(0);
                writer.Write(size);
                writer.Write(new byte[16]);
                writer.Write(new byte[size]);
            }
        }
    }
}
