// STAND-IN for the Citrix channel API (Citrix.Cps.Wfapi), which exists only on a Citrix server.
// It holds only the members the ICA classes of AlmeLor call. A channel is a TCP connection to the
// client driver stand-in on 127.0.0.1, at the port in SERVERVD_CLIENT_PORT (default 47400). Every
// message on the socket carries a 4-byte little-endian length prefix. The first message names the
// channel; the client answers with its module data when it offers that channel, or closes the
// connection when it does not.
using System;
using System.IO;
using System.Net.Sockets;

namespace Citrix.Cps.Wfapi
{
    public class VirtualChannel
    {
        public const string PortVariable = "SERVERVD_CLIENT_PORT";

        private readonly Socket socket;
        private readonly byte[] clientData;

        /// <summary>
        /// Throws ArgumentNullException when the channel can't be opened, as the real API does.
        /// </summary>
        public VirtualChannel(int sessionId, string name)
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect("127.0.0.1", Port());
                Send(System.Text.Encoding.ASCII.GetBytes(name));
                clientData = Receive();
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                socket?.Close();
                throw new ArgumentNullException("Virtual channel " + name + " could not be opened", e);
            }
        }

        public static int Port()
        {
            return int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out var port) ? port : 47400;
        }

        /// <summary>
        /// The module data the client sent when the channel opened; throws once the client has gone.
        /// </summary>
        public byte[] QueryClientData()
        {
            if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                throw new IOException("The client has closed the virtual channel");
            return clientData;
        }

        /// <summary>
        /// Waits up to timeout ms (-1: for ever) for one message and copies it into buffer, which is
        /// replaced by a larger one when the message does not fit. Returns the message's length.
        /// </summary>
        public int ReadData(int timeout, ref byte[] buffer)
        {
            if (!socket.Poll(timeout < 0 ? -1 : timeout * 1000, SelectMode.SelectRead))
                throw new TimeoutException("No data on the virtual channel");
            var data = Receive();
            if (data.Length > buffer.Length)
                buffer = new byte[data.Length];
            Array.Copy(data, buffer, data.Length);
            return data.Length;
        }

        public void WriteData(byte[] data)
        {
            Send(data);
        }

        private void Send(byte[] data)
        {
            var frame = new byte[data.Length + 4];
            BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
            data.CopyTo(frame, 4);
            socket.Send(frame);
        }

        private byte[] Receive()
        {
            var length = BitConverter.ToInt32(ReceiveExactly(4), 0);
            return ReceiveExactly(length);
        }

        private byte[] ReceiveExactly(int count)
        {
            var data = new byte[count];
            for (var done = 0; done < count;)
            {
                var n = socket.Receive(data, done, count - done, SocketFlags.None);
                if (n == 0)
                    throw new IOException("The client has closed the virtual channel");
                done += n;
            }
            return data;
        }
    }
}
