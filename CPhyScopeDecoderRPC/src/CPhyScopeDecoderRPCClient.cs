/*
 * Sends numbered commands to a remote server through the inherited RPCCommand and turns each reply
 * into an error message, a status message and, for queries, a typed value. Each command method
 * packs its arguments with Marshal.MarshalArgs, sends the bytes, then passes the reply to
 * ParseResponse, which clears both message strings before filling them. Queries parse the reply
 * twice: first into a raw byte payload plus the two messages, then that payload into the requested
 * type. The non-generic wrappers fix the argument types so COM clients reach the same paths.
 */
using System;
using System.Runtime.InteropServices;

namespace CPhyScopeDecoderRPC
{
    //
    // Basic Rpc Interface - COM compatible for COM clients
    //
    [ComVisible(true)]
    [Guid("785B8DA1-AD2D-4c5b-A428-73699D315627")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CPhyScopeDecoderRPCClient : RPCClient, ICPhyScopeDecoderRPCInterface
    {
        public CPhyScopeDecoderRPCClient()
            : base()
        { }
        /// <summary>
        /// Runs on the finalizer thread at a time chosen by the garbage collector, so a client that
        /// needs the connection closed promptly should call Disconnect itself.
        /// </summary>
        ~CPhyScopeDecoderRPCClient()
        {
            this.Disconnect();
        }

        /// <summary>
        /// Both messages are reset to empty first, so a caller's earlier values never survive, even
        /// when the reply fails to parse; every caller in this class ignores the returned parse
        /// result.
        /// </summary>
        private int ParseResponse(byte[] resp,
            ref string errMsg,
            ref string statusMsg)
        {
            errMsg = "";
            statusMsg = "";

            return Marshal.ParseArgs<string, string>(resp, ref errMsg, ref statusMsg);
        }

        /// <summary>
        /// Reads the reply as a value of type T followed by the error and status strings; the query
        /// methods use it with T as byte[] to pull out the still-encoded payload.
        /// </summary>
        private int ParseResponse<T>(byte[] resp,
            ref T respVal,
            ref string errMsg,
            ref string statusMsg)
        {
            errMsg = "";
            statusMsg = "";

            return Marshal.ParseArgs<T, string, string>(resp, ref respVal, ref errMsg, ref statusMsg);
        }

        public int RPCCmd(int cmdCode,
            ref string errMsg,
            ref string statusMsg)
        {
            int res;
            byte[] resp = null;

            // There are no arguments, so a null request body is sent; the transport result is
            // returned even if the reply cannot be parsed.
            res = this.RPCCommand(cmdCode, null, ref resp);

            ParseResponse(resp, ref errMsg, ref statusMsg);

            return res;
        }

        /// <summary>
        /// COM clients cannot call generic methods, so each of these wrappers pins the argument
        /// types and forwards to the matching generic RPCCmd or RPCQuery.
        /// </summary>
        public int RPCCmdI(int cmdCode, int arg1,
            ref string errMsg,
            ref string statusMsg)
        {
            return this.RPCCmd<int>(cmdCode, arg1, ref errMsg, ref statusMsg);
        }
        public int RPCCmdF(int cmdCode, float arg1,
            ref string errMsg,
            ref string statusMsg)
        {
            return this.RPCCmd<float>(cmdCode, arg1, ref errMsg, ref statusMsg);
        }
        public int RPCCmdS(int cmdCode, string arg1,
            ref string errMsg,
            ref string statusMsg)
        {
            return this.RPCCmd<string>(cmdCode, arg1, ref errMsg, ref statusMsg);
        }

        public int RPCCmdII(int cmdCode, int arg1, int arg2,
            ref string errMsg,
            ref string statusMsg)
        {
            return this.RPCCmd<int, int>(cmdCode, arg1, arg2, ref errMsg, ref statusMsg);
        }
        public int RPCCmdIF(int cmdCode, int arg1, float arg2,
            ref string errMsg,
            ref string statusMsg)
        {
            return this.RPCCmd<int, float>(cmdCode, arg1, arg2, ref errMsg, ref statusMsg);
        }

        public int RPCQueryIRetS(int cmdCode, int arg1,
            ref string respVal, ref string errMsg, ref string statusMsg)
        {
            return this.RPCQuery<int, string>(cmdCode, arg1, ref respVal, ref errMsg, ref statusMsg);
        }

        public int RPCQuerySRetS(int cmdCode, string arg1,
            ref string respVal, ref string errMsg, ref string statusMsg)
        {
            return this.RPCQuery<string, string>(cmdCode, arg1, ref respVal, ref errMsg, ref statusMsg);
        }


        public int RPCCmd<T1>(int cmdCode, T1 arg1,
            ref string errMsg,
            ref string statusMsg)
        {
            int res;
            byte[] req;
            byte[] resp = null;

            // If packing fails, the method returns -5000 without contacting the server, leaving
            // errMsg and statusMsg as the caller passed them.
            res = Marshal.MarshalArgs<T1>(arg1, out req);
            
            if (res < 0)
            {
                return -5000;
            }

            res = this.RPCCommand(cmdCode, req, ref resp);

            ParseResponse(resp, ref errMsg, ref statusMsg);

            return res;
        }

        public int RPCCmd<T1, T2>(int cmdCode, T1 arg1, T2 arg2,
            ref string errMsg,
            ref string statusMsg)
        {
            int res;
            byte[] req;
            byte[] resp = null;

            res = Marshal.MarshalArgs<T1, T2>(arg1, arg2, out req);

            if (res < 0)
            {
                return -5000;
            }

            res = this.RPCCommand(cmdCode, req, ref resp);

            ParseResponse(resp, ref errMsg, ref statusMsg);

            return res;
        }

        public int RPCCmd<T1, T2, T3>(int cmdCode, T1 arg1, T2 arg2, T3 arg3,
            ref string errMsg,
            ref string statusMsg)
        {
            int res;
            byte[] req;
            byte[] resp = null;

            res = Marshal.MarshalArgs<T1, T2, T3>(arg1, arg2, arg3, out req);

            if (res < 0)
            {
                return -5000;
            }

            res = this.RPCCommand(cmdCode, req, ref resp);

            ParseResponse(resp, ref errMsg, ref statusMsg);

            return res;
        }

        public int RPCQuery<T1>(int cmdCode,
            ref T1 respVal,
            ref string errMsg,
            ref string statusMsg)
        {
            int res;
            byte[] resp = null;

            res = this.RPCCommand(cmdCode, null, ref resp);

            // Starts as an empty array rather than null, so if ParseResponse leaves it unchanged,
            // the next parse still gets a non-null buffer.
            byte[] respr = new byte[] { };
            ParseResponse(resp, ref respr, ref errMsg, ref statusMsg);

            // A parse failure overrides the transport result: for example, RPCCommand returning 0
            // and ParseArgs returning -3 makes the method return -3, while a non-negative parse
            // result leaves res as returned.
            int res2 = Marshal.ParseArgs<T1>(respr, ref respVal);

            if (res2 < 0)
            {
                return res2;
            }

            return res;
        }

        public int RPCQuery<T1, T2>(int cmdCode, T1 arg1,
            ref T2 respVal,
            ref string errMsg,
            ref string statusMsg)
        {
            int res;
            byte[] req;
            byte[] resp = null;

            res = Marshal.MarshalArgs<T1>(arg1, out req);

            if (res < 0)
            {
                return -5000;
            }

            res = this.RPCCommand(cmdCode, req, ref resp);

            byte[] respr = new byte[] { };
            ParseResponse(resp, ref respr, ref errMsg, ref statusMsg);
            int res2 = Marshal.ParseArgs<T2>(respr, ref respVal);

            if (res2 < 0)
            {
                return res2;
            }

            return res;
        }

        public int RPCQuery<T1, T2, T3>(int cmdCode, T1 arg1, T2 arg2,
            ref T3 respVal,
            ref string errMsg,
            ref string statusMsg)
        {
            int res;
            byte[] req;
            byte[] resp = null;

            res = Marshal.MarshalArgs(arg1, arg2, out req);

            if (res < 0)
            {
                return -5000;
            }

            res = this.RPCCommand(cmdCode, req, ref resp);

            // Unlike the other command and query methods, a negative transport result returns
            // before any parsing, so errMsg, statusMsg and respVal keep the caller's values.
            if (res < 0)
            {
                return res;
            }

            byte[] respr = new byte[]{};
            ParseResponse(resp, ref respr, ref errMsg, ref statusMsg);
            int res2 = Marshal.ParseArgs<T3>(respr, ref respVal);

            if (res2 < 0)
            {
                return res2;
            }

            return res;
        }
    }
}
