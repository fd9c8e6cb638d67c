using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace CPhyScopeDecoderRPC
{
    /// <summary>
    /// The TCP transport under the decoder client. A request is the command code, the body length
    /// and the body; the response is the result code, the body length and the body. All integers
    /// are little-endian.
    /// </summary>
    public class RPCClient
    {
        private TcpClient tcpClient;
        private BinaryReader reader;
        private BinaryWriter writer;

        /// <summary>
        /// An empty host name means this machine. Returns 0, or -1 when no connection could be made.
        /// </summary>
        public int Connect(string hostName, int port)
        {
            this.Disconnect();
            try
            {
                this.tcpClient = new TcpClient();
                if (String.IsNullOrEmpty(hostName))
                    this.tcpClient.Connect(IPAddress.Loopback, port);
                else
                    this.tcpClient.Connect(hostName, port);
                this.reader = new BinaryReader(this.tcpClient.GetStream());
                this.writer = new BinaryWriter(this.tcpClient.GetStream());
            }
            catch (SocketException)
            {
                this.Disconnect();
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Closes the connection; calling it again, or without a connection, does nothing.
        /// </summary>
        public void Disconnect()
        {
            if (this.tcpClient != null)
                this.tcpClient.Close();
            this.tcpClient = null;
        }

        /// <summary>
        /// Sends one command and waits for its response. Returns the server's result code and hands
        /// back the response body, or returns -2 when not connected and -3 when the exchange fails
        /// (the connection is then closed).
        /// </summary>
        public int RPCCommand(int cmdCode, byte[] req, ref byte[] resp)
        {
            if (this.tcpClient == null)
                return -2;
            try
            {
                this.writer.Write(cmdCode);
                this.writer.Write(req == null ? 0 : req.Length);
                if (req != null)
                    this.writer.Write(req);
                this.writer.Flush();

                int res = this.reader.ReadInt32();
                int length = this.reader.ReadInt32();
                resp = this.reader.ReadBytes(length);
                if (resp.Length != length)
                    throw new EndOfStreamException();
                return res;
            }
            catch (IOException)
            {
                this.Disconnect();
                return -3;
            }
        }
    }
}
