using System;
using System.Net.Sockets;

namespace LanleLia.Squid.Communication
{
    /// <summary>
    /// TCP/IP connection: one byte stream to the address and port of the connection info.
    /// </summary>
    internal class TCPIP : StreamConnection
    {
        #region Members
        private TcpClient client;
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
            try
            {
                client = new TcpClient();
                client.NoDelay = true;
                client.Connect(connInfo.IPAddress, connInfo.PortNumber);
            }
            catch (SocketException ex)
            {
                client = null;
                throw new CommunicationException("UnableToOpenPort", ex);
            }
            catch (ArgumentException ex)
            {
                client = null;
                throw new CommunicationException("UnableToOpenPort", ex);
            }
            return Open(client.GetStream());
        }

        /// <summary>
        /// Closes the link.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            if (client != null)
            {
                client.Close();
            }
        }
        #endregion Connect & Disconnect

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
