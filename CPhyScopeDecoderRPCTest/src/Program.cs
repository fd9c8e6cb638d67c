/*
 * A console driver that connects a CPhyScopeDecoderRPCClient on port 3333, runs scope-setup and
 * custom array commands, then enables acquisition and polls the decoder state until it reports
 * data available, an error, or no change for 16000 ms. Only when data becomes available does it
 * inspect and export frame 1, filter packets to CSV, and save and reload a config file and a trace
 * file, all placed in the executable's folder. Every RPC call passes two strings by reference, and
 * each method reuses one pair for all its calls, so each call is handed the strings the previous
 * call left. Disconnect runs after the key press whether or not Connect succeeded.
 */
using System;
using System.Linq;
using System.Text;
using CPhyScopeDecoderRPC;
using System.Threading;
using System.Windows.Forms;

namespace CPhyScopeDecoderRPCTest
{
    class Program
    {
        /// <summary>
        /// Returns the code unchanged so it can wrap a call inline. It only logs negative codes and
        /// never stops the sequence, so later commands still run after a failure.
        /// </summary>
        public static Int32 PE(Int32 rc)
        {
            if (rc < 0)
                Console.WriteLine(String.Format("Error {0} occurred in RPC command!", rc));
            return rc;
        }

        /// <summary>
        /// Returns 0 on every path. With fewer than two packets it returns before any other command
        /// is sent. Otherwise it reads frame 1's header, exports that frame as a bitmap, narrows
        /// the packet range, applies a filter and exports the filtered range to CSV.
        /// </summary>
        public static Int32 TestVideoDisassembly(CPhyScopeDecoderRPCClient client)
        {
            String sTemp = "";
            String sTemp2 = "";
            // The trailing backslash lets file names be appended directly, e.g. "frame1.bmp" lands
            // beside the executable.
            String sPath = Application.StartupPath + "\\";
            Int32 nNumFrames = client.RPCCmd(CPSDRPC.CPSD_GET_NUM_FRAMES, ref sTemp, ref sTemp2);
            Int32 nNumPkts = client.RPCCmd(CPSDRPC.CPSD_GET_NUM_PKTS, ref sTemp, ref sTemp2);
            if (nNumPkts < 2)
                return 0;

            String sHAct = "", sVAct = "";
            // Header values come back as strings through the first ref argument, so the dimensions
            // are printed as text without parsing.
            PE(client.RPCQuery<Int32, String, String>(CPSDRPC.CPSD_GET_FRAME_HEADER, 1, "HAct", ref sHAct, ref sTemp, ref sTemp2));
            PE(client.RPCQuery<Int32, String, String>(CPSDRPC.CPSD_GET_FRAME_HEADER, 1, "VAct", ref sVAct, ref sTemp, ref sTemp2));
            Console.WriteLine(String.Format("Frame 1 dimensions are " + sHAct + " by " + sVAct));

            PE(client.RPCCmd<Int32, String>(CPSDRPC.CPSD_SET_FRAME_EXPORT, 1, sPath + "frame1.bmp", ref sTemp, ref sTemp2));
            client.RPCCmd<Int32>(CPSDRPC.CPSD_SET_MIN_PKT_ANALYZE, 0, ref sTemp, ref sTemp2);

            // Arguments 1 and 2 fetch the bounds used below.
            Int32 nMinPkt = client.RPCCmd<Int32>(CPSDRPC.CPSD_GET_MODIFIED_FIRST_PKT, 1, ref sTemp, ref sTemp2);
            Int32 nMaxPkt = client.RPCCmd<Int32>(CPSDRPC.CPSD_GET_MODIFIED_FIRST_PKT, 2, ref sTemp, ref sTemp2);
            // The display range ends one below nMaxPkt; for bounds 100 and 250 it shows 100 to
            // 249, while the CSV export at 49 passes 250 itself.
            client.RPCCmd<Int32, Int32, Int32>(CPSDRPC.CPSD_SET_MIN_MAX_PKT_DISPLAY, 2, nMinPkt, nMaxPkt - 1, ref sTemp, ref sTemp2);

            String sPktLen = "";
            PE(client.RPCQuery<Int32, String, String>(CPSDRPC.CPSD_GET_PACKET_PARAM, nMinPkt, "PktLen", ref sPktLen, ref sTemp, ref sTemp2));

            client.RPCCmd<Int32>(CPSDRPC.CPSD_SET_MIN_PKT, nMinPkt, ref sTemp, ref sTemp2);
            // The filter text is two lines joined by "\n", with the second line starting with "
            // OR".
            client.RPCCmd<String>(CPSDRPC.CPSD_SET_FILTER, "IF ECCOk != Ok" + "\n" + " OR CRCOk != Ok", ref sTemp, ref sTemp2);

            Int32 nFilteredPkts = client.RPCCmd<Int32>(CPSDRPC.CPSD_GET_FILTER_NUM, 18, ref sTemp, ref sTemp2);
            client.RPCCmd<Int32, Int32, String>(CPSDRPC.CPSD_FILTER_EXPORT_CSV, nMinPkt, nMaxPkt, sPath + "frame1.csv", ref sTemp, ref sTemp2);

            return 0;
        }

        /// <summary>
        /// Sends three-element arrays of Int32, Int64 and Double, then reads arrays back. Returns 0
        /// regardless of the codes PE logs.
        /// </summary>
        public static Int32 TestCustomCommands(CPhyScopeDecoderRPCClient client)
        {
            String sTemp = "";
            String sTemp2 = "";

            // Testing integer and double array output
            Int32[] arInt32 = new Int32[3] { 1, 2, 3 };
            PE(client.RPCCmd<Int32[]>(CPSDRPC.CS_SET_INT32, arInt32, ref sTemp, ref sTemp2));
            Int64[] arInt64 = new Int64[3] { 4, 5, 6 };
            PE(client.RPCCmd<Int64[]>(CPSDRPC.CS_SET_INT64, arInt64, ref sTemp, ref sTemp2));
            Double[] arDouble = new Double[3] { 7, 8, 9 };
            PE(client.RPCCmd<Double[]>(CPSDRPC.CS_SET_REAL64, arDouble, ref sTemp, ref sTemp2));

            // Testing integer and double array input
            Int32[] arInt32Test = new Int32[0];
            PE(client.RPCQuery<Int32[]>(CPSDRPC.CS_GET_INT32, ref arInt32Test, ref sTemp, ref sTemp2));
            Int64[] arInt64Test = new Int64[0];
            PE(client.RPCQuery<Int64[]>(CPSDRPC.CS_GET_INT64, ref arInt64Test, ref sTemp, ref sTemp2));
            Double[] arDoubleTest = new Double[0];
            PE(client.RPCQuery<Double[]>(CPSDRPC.CS_FREQ, ref arDoubleTest, ref sTemp, ref sTemp2));

            return 0;
        }

        /// <summary>
        /// Configures fast acquisition first, then regular acquisition, reading values back after
        /// each. Only some return codes go through PE; the sample-rate queries at 89 and 100 are
        /// not checked. Always returns 0.
        /// </summary>
        public static Int32 TestScopeCommands(CPhyScopeDecoderRPCClient client)
        {
            // Scope setup functions
            // FASTACQ MODE!
            String sRC1 = "", sRC2 = "";
            Int32 rc;

            rc = PE(client.RPCCmd<Int32>(CPSDRPC.CPSD_FastAcq_Daisychain, 10, ref sRC1, ref sRC2));
            rc = PE(client.RPCCmd<Double>(CPSDRPC.CPSD_FastAcq_Samplerate, 1.01e8, ref sRC1, ref sRC2));
            Int32 nFastAcqDCFifoCounts = client.RPCCmd(CPSDRPC.CPSD_FSdaisychainAcquired, ref sRC1, ref sRC2);
            Double scope_samplerate = 0.0;
            rc = client.RPCQuery<Double>(CPSDRPC.CPSD_QuerySamplerate, ref scope_samplerate, ref sRC1, ref sRC2);

            // REGULAR ACQ MODE
            rc = PE(client.RPCCmd<Int32>(CPSDRPC.CPSD_HorizScale, 50, ref sRC1, ref sRC2));

            Int32 nHorizScale = client.RPCCmd(CPSDRPC.CPSD_QueryHorizScale, ref sRC1, ref sRC2);
            rc = PE(client.RPCCmd<Int32>(CPSDRPC.CPSD_AcquireMaxPoints, 8388608, ref sRC1, ref sRC2));

            Int32 nHorizWin = client.RPCCmd(CPSDRPC.CPSD_QueryHorizWin, ref sRC1, ref sRC2);
            Int32 nNumPts = client.RPCCmd(CPSDRPC.CPSD_QueryNumPts, ref sRC1, ref sRC2);
            Double nSampRate = 0.0;
            // This second sample-rate read comes after the regular-mode settings, while the one at
            // 89 follows the fast-acquisition setup.
            rc = client.RPCQuery<Double>(CPSDRPC.CPSD_QuerySamplerate, ref nSampRate, ref sRC1, ref sRC2);

            return 0;
        }

        static void Main(string[] args)
        {
            Int32 rc;
            String RC1 = "", RC2 = "";
            
            String sPath = Application.StartupPath + "\\";

            Console.WriteLine("Connecting to CPhyScopeDecoder...");
            CPhyScopeDecoderRPCClient client = new CPhyScopeDecoderRPCClient();
            // A negative code means the connection failed; in that case no command is sent.
            rc = client.Connect("", 3333);
            if (rc < 0)
            {
                Console.WriteLine(String.Format("Error {0} connecting to CPhyScopeDecoder", rc));
            }
            else
            {
                Console.WriteLine("Successful.");

                // Lets do some tests with scope commands in general
                TestScopeCommands(client);
                TestCustomCommands(client);

                Console.WriteLine("Running CPhy Scope Decoder...");
                // Lets acquire some data with the scope
                PE(client.RPCCmd(CPhyScopeDecoderRPC.CPSDRPC.CPSD_ENABLE_ACQUIRE, ref RC1, ref RC2));
                DateTime LastScopeTime = DateTime.Now;
                Int32 nState = 0, nOldState = -1;
                // Milliseconds allowed without a state change; compared against LastScopeTime
                // below.
                Int32 ScopeWaitMax = 16000;
                Boolean bAvailable = false;
                while (true)
                {
                    nState = client.RPCCmd(CPhyScopeDecoderRPC.CPSDRPC.CPSD_CPSDSTATE, ref RC1, ref RC2);

                    if (nState != nOldState)
                    {
                        // The wait, upload and disassembly states only print. AVAIL is the only
                        // branch that sets bAvailable. An unlisted state prints nothing, but it
                        // still updates nOldState and restarts the timeout clock.
                        if (nState == CPhyScopeDecoderRPC.CPSDRPC.CPSD_STATE_WAIT_ACQUIRE)
                            Console.WriteLine("Waiting for scope acquisition...");
                        else if (nState == CPhyScopeDecoderRPC.CPSDRPC.CPSD_STATE_UPLOAD)
                        {
                            Console.WriteLine("Acquisition complete.  Uploading data from scope...");
                        }
                        else if (nState == CPhyScopeDecoderRPC.CPSDRPC.CPSD_STATE_DISASM)
                        {
                            Console.WriteLine("Upload complete. Waiting for disassembly...");
                        }
                        else if (nState == CPhyScopeDecoderRPC.CPSDRPC.CPSD_STATE_AVAIL)
                        {
                            Console.WriteLine("Done.");
                            bAvailable = true;
                            // Leaving here skips the nOldState update, which does not matter
                            // because the loop ends.
                            break;
                        }
                        else if (nState == CPhyScopeDecoderRPC.CPSDRPC.CPSD_STATE_ERROR_SCOPE)
                        {
                            Console.WriteLine("Error: CPhyScopeDecoder declared an error acquiring data from scope.");
                            break;
                        }
                        else if (nState == CPhyScopeDecoderRPC.CPSDRPC.CPSD_STATE_ERROR_TIMEOUT)
                        {
                            Console.WriteLine("Error: CPhyScopeDecoder declared timeout waiting for scope.");
                            break;
                        }
                        // Only a changed state is printed, so each message appears once while the
                        // decoder sits in one state; nOldState starts at -1 so the first state read
                        // is always reported.
                        nOldState = nState; 
                        LastScopeTime = DateTime.Now;
                    }

                    // The timeout is measured from LastScopeTime, which is refreshed on every state
                    // change, so this caps the wait in any one state at 16000 ms.
                    if ((DateTime.Now - LastScopeTime).TotalMilliseconds > ScopeWaitMax)
                    {
                        Console.WriteLine("Error: timeout waiting for CPhyScopeDecoder");
                        break;
                    }
                    // Polls the decoder state every 50 ms, about 320 queries without a state change
                    // before the 16000 ms limit is hit.
                    Thread.Sleep(50);
                }

                // False after either error state or the local timeout, so no data commands are
                // sent in those cases.
                if (bAvailable)
                {
                    // If we want to now do something with the acquired data...
                    TestVideoDisassembly(client);

                    // We want to test saving and loading cfg files
                    String sCfgFile = sPath + "test.cfg";
                    // Saving and then loading the same path makes the load read the file just
                    // written; the trace pair at 196 and 197 follows the same order.
                    PE(client.RPCCmd<String>(CPhyScopeDecoderRPC.CPSDRPC.CPSD_CFG_SAVE, sCfgFile, ref RC1, ref RC2));
                    PE(client.RPCCmd<String>(CPhyScopeDecoderRPC.CPSDRPC.CPSD_CFG_LOAD, sCfgFile, ref RC1, ref RC2));
                    // and now trace files
                    String sTraceFile = sPath + "test.trc";
                    PE(client.RPCCmd<String>(CPhyScopeDecoderRPC.CPSDRPC.CPSD_TRACE_SAVE, sTraceFile, ref RC1, ref RC2));
                    PE(client.RPCCmd<String>(CPhyScopeDecoderRPC.CPSDRPC.CPSD_TRACE_LOAD, sTraceFile, ref RC1, ref RC2));
                }
            }

            Console.WriteLine("(press key to exit)");
            Console.ReadKey();
            // Runs on both the connected and failed paths, only after a key is pressed.
            client.Disconnect();
        }
    }
}
