using System;
using System.IO;
using System.Text;
using LanleLia.Extra;

namespace LanleLia.Squid.Communication
{
    /// <summary>
    /// The part the stream links (TCP/IP, RS232 and the USB2 command channel) share: bytes go out
    /// on a stream, and what comes in is queued a line at a time, or as it arrives in binary mode.
    /// </summary>
    internal abstract class StreamConnection : Connection
    {
        /// <summary>
        /// Size of each read buffer, which is also the maximum number of bytes taken per read.
        /// </summary>
        private const int BLOCK_SIZE = 16384;

        #region Members
        protected Stream stream;
        private volatile bool linkLost;
        #endregion Members

        #region Constructor
        protected StreamConnection()
            : base()
        {
        }

        protected StreamConnection(ConnectionInfo connInfo)
            : base(connInfo)
        {
        }
        #endregion Constructor

        #region Connect & Disconnect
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
        /// Closes the stream, then stops the threads.
        /// </summary>
        public override void Disconnect()
        {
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
    }
}
