// Stand-in for a device's link: the loopback port on which a simulated device answers (see Program.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceSimulator
{
    /// <summary>
    /// A device on a loopback port. Every line it is sent (ESC bytes dropped) goes to the answer,
    /// which writes the reply; a FILE UPLOAD header goes there as soon as its "|[" has come, and
    /// the answer reads the block that follows.
    /// </summary>
    public sealed class SimulatedDevice : IDisposable
    {
        /// <summary>
        /// The devices' text, one byte a character.
        /// </summary>
        public static readonly Encoding BYTES = Encoding.GetEncoding(28591);

        private readonly TcpListener listener;
        private readonly Action<string, Stream> answer;
        private readonly List<TcpClient> links = new List<TcpClient>();

        /// <summary>
        /// Starts answering on the port (0: a free one).
        /// </summary>
        public SimulatedDevice(Action<string, Stream> answer, int port)
        {
            this.answer = answer;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        /// <summary>
        /// Writes the text to the link.
        /// </summary>
        public static void Write(Stream stream, string text)
        {
            byte[] bytes = BYTES.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient link;
                try
                {
                    link = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                lock (links)
                {
                    links.Add(link);
                }
                new Thread(() => Serve(link)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient link)
        {
            List<byte> line = new List<byte>();
            try
            {
                Stream stream = link.GetStream();
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b == 0x1B)
                    {
                        continue;
                    }
                    bool end = b == '\n';
                    if (!end)
                    {
                        line.Add((byte)b);
                    }
                    string text = BYTES.GetString(line.ToArray());
                    bool upload = text.StartsWith("FILE UPLOAD") && text.EndsWith("|[");
                    if (end || upload)
                    {
                        line.Clear();
                        lock (answer)
                        {
                            answer(upload ? text.Substring(0, text.Length - 2) : text.TrimEnd('\r'), stream);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Stops answering and drops every link, as a device that is switched off.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            lock (links)
            {
                foreach (TcpClient link in links)
                {
                    link.Close();
                }
            }
        }
    }
}
