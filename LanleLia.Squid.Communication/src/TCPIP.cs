using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using LanleLia.Extra;

namespace LanleLia.Squid.Communication
{
    /// <summary>
    /// TCP/IP connection: one byte stream to the address and port of the connection info. Bytes go
    /// out on the stream, and what comes in is queued a line at a time, or as it arrives in binary
    /// mode. The RS232 connection and the USB2 command channel carry their bytes the same way.
    /// </summary>
    internal class TCPIP : Connection
    {
        /// <summary>
        /// Size of each read buffer, which is also the maximum number of bytes taken per read.
        /// </summary>
        private const int BLOCK_SIZE = 16384;

        #region Members
        protected Stream stream;
        private volatile bool linkLost;
        private System.Threading.Thread receiving;
        protected TcpClient client;
        #endregion Members

        #region Constructor
        /// <summary>
        /// Public constructor
        /// </summary>
        public TCPIP()
            : base()
        {
            type = "TCP/IP";
        }

        /// <summary>
        /// TCP/IP constructor
        /// </summary>
        /// <param name="connInfo">the user data for the IP address and port number.</param>
        public TCPIP(ConnectionInfo connInfo)
            : base(connInfo)
        {
            type = "TCP/IP";
        }

        /// <summary>
        /// Creates a new TCP/IP connection.
        /// </summary>
        public override Connection Create(ConnectionInfo connInfo)
        {
            return new TCPIP(connInfo);
        }
        #endregion Constructor

        #region Connect & Disconnect
        /// <summary>
        /// Opens the link to the address and port.
        /// </summary>
        public override bool Connect()
        {
            client = Open(connInfo.IPAddress, connInfo.PortNumber);
            return Open(client.GetStream());
        }

        /// <summary>
        /// A TCP link to the address and port, its bytes passed on at once.
        /// </summary>
        protected static TcpClient Open(string address, int port)
        {
            try
            {
                TcpClient client = new TcpClient();
                client.NoDelay = true;
                client.Connect(address, port);
                return client;
            }
            catch (SocketException ex)
            {
                throw new CommunicationException("UnableToOpenPort", ex);
            }
            catch (ArgumentException ex)
            {
                throw new CommunicationException("UnableToOpenPort", ex);
            }
        }

        /// <summary>
        /// Starts the receive and processing threads once the stream is open.
        /// </summary>
        protected bool Open(Stream opened)
        {
            stream = opened;
            linkLost = false;
            return base.Connect();
        }

        /// <summary>
        /// Closes the stream and the link, then stops the threads.
        /// </summary>
        public override void Disconnect()
        {
            if (client != null)
            {
                client.Close();
            }
            Stream s = stream;
            stream = null;
            if (s != null)
            {
                try
                {
                    s.Close();
                }
                catch (IOException)
                {
                    //swallow since a link that is already gone cannot be closed
                }
            }
            // The closed stream ends the receive loop; it is let finish before the base stops the
            // threads, so it is not aborted inside a socket call.
            System.Threading.Thread reader = receiving;
            if (reader != null && reader != System.Threading.Thread.CurrentThread)
            {
                reader.Join(1000);
            }
            base.Disconnect();
        }

        /// <summary>
        /// Aborts the communication line.
        /// </summary>
        public override void Abort()
        {
            this.Disconnect();
        }

        /// <summary>
        /// Open while the threads run, the stream is there and the far end has not closed it.
        /// </summary>
        public override bool IsConnected
        {
            get { return base.IsConnected && stream != null && !linkLost; }
        }
        #endregion Connect & Disconnect

        #region Send & Receive
        /// <summary>
        /// Sends the bytes on the stream.
        /// </summary>
        /// <returns>The number of bytes written.</returns>
        public override int Send(byte[] data)
        {
            Stream s = stream;
            if (s == null || linkLost)
            {
                throw new CommunicationException("ConnectionError");
            }
            try
            {
                s.Write(data, 0, data.Length);
                s.Flush();
            }
            catch (IOException ex)
            {
                linkLost = true;
                throw new CommunicationException("ConnectionError", ex);
            }
            catch (ObjectDisposedException ex)
            {
                linkLost = true;
                throw new CommunicationException("ConnectionError", ex);
            }
            LogComms(Type + "-TX: " + Converter.ENCODING.GetString(data));
            return data.Length;
        }

        /// <summary>
        /// Reads the stream until the link ends. Text is queued a line at a time, the newline kept
        /// and a partial line carried into the next read; in binary mode each read is queued
        /// whole, after any partial line before it.
        /// </summary>
        protected override void Receive()
        {
            receiving = System.Threading.Thread.CurrentThread;
            StringBuilder line = new StringBuilder();
            byte[] input = new byte[BLOCK_SIZE];
            while (base.IsConnected)
            {
                Stream s = stream;
                int bytesRead;
                try
                {
                    bytesRead = s == null ? 0 : s.Read(input, 0, BLOCK_SIZE);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (IOException)
                {
                    bytesRead = 0;
                }
                catch (ObjectDisposedException)
                {
                    bytesRead = 0;
                }
                // The far end closed the link (or it broke): nothing more comes, and IsConnected
                // now reports it, which the instruments' watchdogs act on.
                if (bytesRead == 0)
                {
                    linkLost = true;
                    return;
                }

                string text = Converter.ENCODING.GetString(input, 0, bytesRead);
                if (BinaryMode)
                {
                    line.Append(text);
                    DoBlock(line);
                    line.Length = 0;
                    continue;
                }
                foreach (char c in text)
                {
                    line.Append(c);
                    if (c == '\n')
                    {
                        DoBlock(line);
                        line.Length = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Puts a received block in the queue and tells the listeners.
        /// </summary>
        private void DoBlock(StringBuilder block)
        {
            if (block.Length > 0)
            {
                lock (bufferLock)
                {
                    buffer.Enqueue(block.ToString());
                }
                InvokeDataReceived();
                LogComms(Type + "-RX: " + block.ToString());
            }
        }
        #endregion Send & Receive

        /// <summary>
        /// Listen mode is not supported.
        /// </summary>
        public override bool Listen()
        {
            throw new NotSupportedException();
        }

        #region Data Members
        /// <summary>
        /// Addresses are given, not searched for: there is nothing to list.
        /// </summary>
        public override string[] ListDevices()
        {
            return new string[] { };
        }

        /// <summary>
        /// Sets the address, given as "address" or "address:port".
        /// </summary>
        public override ConnectionInfo CreateCustomConnInfo(string value, ConnectionInfo original)
        {
            int colon = value.LastIndexOf(':');
            if (colon > 0)
            {
                original.PortNumber = int.Parse(value.Substring(colon + 1));
                value = value.Substring(0, colon);
            }
            original.IPAddress = value;
            return original;
        }

        /// <summary>
        /// Returns false: addresses are not searched for.
        /// </summary>
        public override bool SupportsAutoDetect
        {
            get { return false; }
        }

        /// <summary>
        /// A network link comes after the direct ones (USB, USB2 at 0, RS232 at 1).
        /// </summary>
        public override int Priority
        {
            get { return 2; }
        }
        #endregion Data Members
    }
}
