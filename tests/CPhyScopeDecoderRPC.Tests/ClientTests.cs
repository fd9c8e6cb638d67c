using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CPhyScopeDecoderRPC;
using CPhyScopeDecoderStub;
using Xunit;

namespace CPhyScopeDecoderRPC.Tests
{
    /// <summary>
    /// The library's commands and queries, each test against its own decoder stand-in on a free port.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Starts a decoder stand-in on the port (0: a free one); stopping the listener ends it.
        /// </summary>
        internal static TcpListener StartStub(int port)
        {
            TcpListener listener = Stub.Listen(port);
            // Serve loops forever, so it runs on a pool thread. The listener is already started,
            // so a client that connects before the task runs waits in the backlog.
            Task.Run(() => new Stub().Serve(listener));
            return listener;
        }

        private static CPhyScopeDecoderRPCClient Connected()
        {
            CPhyScopeDecoderRPCClient client = new CPhyScopeDecoderRPCClient();
            Assert.Equal(0, client.Connect("", ((IPEndPoint)StartStub(0).LocalEndpoint).Port));
            return client;
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            CPhyScopeDecoderRPCClient client = Connected();
            string errMsg = "", statusMsg = "";
            client.Disconnect();
            // A second Disconnect must not throw, and a command sent after disconnecting must
            // report failure with a negative result.
            client.Disconnect();
            Assert.True(client.RPCCmd(CPSDRPC.CPSD_QueryHorizScale, ref errMsg, ref statusMsg) < 0);
        }

        [Fact]
        public void CommandsReturnTheResultCodeAndBothTexts()
        {
            CPhyScopeDecoderRPCClient client = Connected();
            string errMsg = "old", statusMsg = "old";
            Assert.Equal(0, client.RPCCmdI(CPSDRPC.CPSD_HorizScale, 50, ref errMsg, ref statusMsg));
            Assert.Equal("", errMsg);
            Assert.Equal("Command 104 done", statusMsg);
            Assert.Equal(500, client.RPCCmd(CPSDRPC.CPSD_QueryHorizWin, ref errMsg, ref statusMsg));

            Assert.True(client.RPCCmdS(CPSDRPC.CPSD_CFG_LOAD, "/nonexistent/test.cfg", ref errMsg, ref statusMsg) < 0);
            Assert.Contains("test.cfg", errMsg);
            Assert.Equal("Command 402 failed", statusMsg);
        }

        [Fact]
        public void QueriesReturnTheDecodedValue()
        {
            CPhyScopeDecoderRPCClient client = Connected();
            string errMsg = "", statusMsg = "";
            // The rate is kept as the request body and sent back as a double payload, so it must
            // round-trip exactly.
            client.RPCCmd<double>(CPSDRPC.CPSD_FastAcq_Samplerate, 1.01e8, ref errMsg, ref statusMsg);
            double rate = 0;
            Assert.Equal(0, client.RPCQuery<double>(CPSDRPC.CPSD_QuerySamplerate, ref rate, ref errMsg, ref statusMsg));
            Assert.Equal(1.01e8, rate);

            client.RPCCmd(CPSDRPC.CPSD_ENABLE_ACQUIRE, ref errMsg, ref statusMsg);
            for (int i = 0; i < 4; i++)
                client.RPCCmd(CPSDRPC.CPSD_CPSDSTATE, ref errMsg, ref statusMsg);
            string value = "";
            Assert.Equal(0, client.RPCQuery<int, string, string>(CPSDRPC.CPSD_GET_FRAME_HEADER, 1, "HAct",
                ref value, ref errMsg, ref statusMsg));
            Assert.Equal("64", value);
        }

        [Fact]
        public void ReportsArgumentsThatCannotBePackedAndPayloadsThatCannotBeRead()
        {
            CPhyScopeDecoderRPCClient client = Connected();
            string errMsg = "", statusMsg = "", value = "keep";
            // Int64 scalars are not among Marshal's types, so packing fails. The test expects
            // -5000 from a command and from a query alike.
            Assert.Equal(-5000, client.RPCCmd<long>(CPSDRPC.CPSD_HorizScale, 50L, ref errMsg, ref statusMsg));
            Assert.Equal(-5000, client.RPCQuery<long, string>(CPSDRPC.CPSD_GET_NUM_FRAMES, 1L, ref value, ref errMsg, ref statusMsg));

            // The first packet of a frame comes back as the result code, with no payload to read.
            Assert.True(client.RPCQueryIRetS(CPSDRPC.CPSD_GET_MODIFIED_FIRST_PKT, 1, ref value, ref errMsg, ref statusMsg) < 0);
        }

        [Fact]
        public void FailsWithoutAServer()
        {
            // Binding to port 0 and stopping at once yields a port that was just free and now has
            // no listener, so Connect is refused.
            TcpListener listener = Stub.Listen(0);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            CPhyScopeDecoderRPCClient client = new CPhyScopeDecoderRPCClient();
            Assert.True(client.Connect("", port) < 0);

            // The two-argument query stops before parsing and leaves the caller's texts as they were.
            string errMsg = "keep", statusMsg = "keep", value = "keep";
            Assert.True(client.RPCQuery<int, string, string>(CPSDRPC.CPSD_GET_FRAME_HEADER, 1, "HAct",
                ref value, ref errMsg, ref statusMsg) < 0);
            Assert.Equal("keep", errMsg);
            Assert.Equal("keep", statusMsg);
            Assert.Equal("keep", value);
        }
    }
}
