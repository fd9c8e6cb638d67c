/*
 * Declares the COM-visible contract the RPC client implements: connecting and disconnecting, plain
 * commands that return only error and status text, and queries that also return a value.
 */
using System;
using System.Runtime.InteropServices;

namespace CPhyScopeDecoderRPC
{
    /// <summary>
    /// The fixed GUID is the interface identity COM clients bind to, so changing it or reordering
    /// members breaks clients built against it.
    /// </summary>
    [ComVisible(true)]
    [Guid("28298F60-C3A9-4f98-9350-0F9A0991234B")]
    public interface ICPhyScopeDecoderRPCInterface
    {
        // Connect, Disconnect remote server
        int Connect(string hostName, int port); 
        void Disconnect();



        int RPCCmd(int cmdCode, 
            ref string errMsg,
            ref string statusMsg);

        int RPCCmdI(int cmdCode, int arg1,
            ref string errMsg,
            ref string statusMsg);
        int RPCCmdF(int cmdCode, float arg1,
            ref string errMsg,
            ref string statusMsg);
        int RPCCmdS(int cmdCode, string arg1,
            ref string errMsg,
            ref string statusMsg);

        int RPCCmdII(int cmdCode, int arg1, int arg2,
            ref string errMsg,
            ref string statusMsg);

        int RPCCmdIF(int cmdCode, int arg1, float arg2,
            ref string errMsg,
            ref string statusMsg);

        int RPCQueryIRetS(int cmdCode, int arg1,
            ref string respVal, ref string errMsg, ref string statusMsg);

        int RPCQuerySRetS(int cmdCode, string arg1,
            ref string respVal, ref string errMsg, ref string statusMsg);

        /// <summary>
        /// Generic members cannot be called through COM, so these serve only .NET callers.
        /// </summary>
        int RPCCmd<T1>(int cmdCode, T1 arg1,
            ref string errMsg,
            ref string statusMsg);

        int RPCCmd<T1, T2>(int cmdCode, T1 arg1, T2 arg2,
            ref string errMsg,
            ref string statusMsg);

        int RPCCmd<T1, T2, T3>(int cmdCode, T1 arg1, T2 arg2, T3 arg3,
            ref string errMsg,
            ref string statusMsg);

        int RPCQuery<T1>(int cmdCode,
            ref T1 respVal,
            ref string errMsg,
            ref string statusMsg);

        int RPCQuery<T1, T2>(int cmdCode, T1 arg1,
            ref T2 respVal,
            ref string errMsg,
            ref string statusMsg);

        int RPCQuery<T1, T2, T3>(int cmdCode, T1 arg1, T2 arg2,
            ref T3 respVal,
            ref string errMsg,
            ref string statusMsg);
    }
}
