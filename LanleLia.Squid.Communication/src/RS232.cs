using System;
using System.IO;
using System.IO.Ports;

namespace LanleLia.Squid.Communication
{
    /// <summary>
    /// RS232 connection: a serial port with the settings of the connection info.
    /// </summary>
    internal class RS232 : TCPIP
    {
        #region Members
        private SerialPort port;
        #endregion Members

        #region Constructor
        /// <summary>
        /// Public constructor
        /// </summary>
        public RS232()
            : base()
        {
            type = "RS232";
        }

        /// <summary>
        /// RS232 constructor
        /// </summary>
        /// <param name="connInfo">the user data for the port name, baud rate, etc.</param>
        public RS232(ConnectionInfo connInfo)
            : base(connInfo)
        {
            type = "RS232";
        }

        /// <summary>
        /// Creates a new RS232 connection.
        /// </summary>
        public override Connection Create(ConnectionInfo connInfo)
        {
            return new RS232(connInfo);
        }
        #endregion Constructor

        #region Connect & Disconnect
        /// <summary>
        /// Opens and configures the port.
        /// </summary>
        public override bool Connect()
        {
            try
            {
                port = new SerialPort(connInfo.PortName, connInfo.BaudRate, connInfo.Parity, connInfo.DataBits, connInfo.StopBits);
                port.Handshake = connInfo.Handshake;
                port.Open();
            }
            catch (IOException ex)
            {
                port = null;
                throw new CommunicationException("UnableToOpenPort", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                port = null;
                throw new CommunicationException("UnableToOpenPort", ex);
            }
            catch (ArgumentException ex)
            {
                port = null;
                throw new CommunicationException("UnableToOpenPort", ex);
            }
            return Open(port.BaseStream);
        }

        /// <summary>
        /// Closes the port.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            if (port != null && port.IsOpen)
            {
                port.Close();
            }
        }

        /// <summary>
        /// Open while the port is.
        /// </summary>
        public override bool IsConnected
        {
            get { return base.IsConnected && port != null && port.IsOpen; }
        }
        #endregion Connect & Disconnect

        #region Data Members
        /// <summary>
        /// The serial ports of this machine.
        /// </summary>
        public override string[] ListDevices()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Sets the port name.
        /// </summary>
        public override ConnectionInfo CreateCustomConnInfo(string value, ConnectionInfo original)
        {
            original.PortName = value;
            return original;
        }

        /// <summary>
        /// Returns false: a port answers whether a meter is on it or not.
        /// </summary>
        public override bool SupportsAutoDetect
        {
            get { return false; }
        }

        /// <summary>
        /// A direct cable, after USB.
        /// </summary>
        public override int Priority
        {
            get { return 1; }
        }
        #endregion Data Members
    }
}
