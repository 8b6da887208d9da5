using System;
using System.IO.Ports;
using System.Xml.Serialization;

namespace LanleLia.Squid.Communication
{
    /// <summary>
    /// Contains the basic properties for a connection.
    /// </summary>
    [Serializable()]    
    public class ConnectionInfo
    {
        private string portName;
        private int baudRate;
        private Parity parity;
        private int dataBits;
        private StopBits stopBits;
        private Handshake handshake;
        private string telephoneNumber;
        private string iPAddress;
        private int portNumber;
        private string macAddress;
        private string deviceName;
        private bool idleDisconnect;
        private bool autoReconnect;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ConnectionInfo()
        {
        }

        /// <summary>
        /// Constructor for a serial connection.
        /// </summary>
        /// <param name="portName">COM port name</param>
        /// <param name="baudRate">Baud rate</param>
        /// <param name="parity">Parity to use</param>
        /// <param name="dataBits">Number of databits</param>
        /// <param name="stopBits">Number of stopbits</param>
        /// <param name="handshake">Communication handshake to use</param>
        public ConnectionInfo(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake)
        {
            this.portName = portName;
            this.baudRate = baudRate;
            this.parity = parity;
            this.dataBits = dataBits;
            this.stopBits = stopBits;
            this.handshake = handshake;
            // Plain serial links stay open when idle and do not reconnect by default.
            this.IdleDisconnect = false;
            this.AutoReconnect = false;
        }

        /// <summary>
        /// Constructor for a serial modem connection.
        /// </summary>
        /// <param name="portName">COM port name</param>
        /// <param name="baudRate">Baud rate</param>
        /// <param name="parity">Parity to use</param>
        /// <param name="dataBits">Number of databits</param>
        /// <param name="stopBits">Number of stopbits</param>
        /// <param name="handshake">Communication handshake to use</param>
        /// <param name="telephoneNumber">Telephone number to dial</param>
        public ConnectionInfo(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, string telephoneNumber)
        {
            this.portName = portName;
            this.baudRate = baudRate;
            this.parity = parity;
            this.dataBits = dataBits;
            this.stopBits = stopBits;
            this.handshake = handshake;
            this.telephoneNumber = telephoneNumber;
            // Only the modem constructor enables idle disconnect by default, because a dialled
            // line stays busy for as long as the call is held open.
            this.IdleDisconnect = true;
            this.AutoReconnect = false;
        }

        /// <summary>
        /// Constructor for a tcp/ip connection.
        /// </summary>
        /// <param name="iPAddress">IP Address of the device to connect to</param>
        /// <param name="portNumber">TCP port of the device to connect to</param>
        public ConnectionInfo(string iPAddress, int portNumber)
        {
            // The serial settings keep their type defaults here: no port name, zero baud and data
            // bits, and the zero value of each enum.
            this.iPAddress = iPAddress;
            this.portNumber = portNumber;
            this.IdleDisconnect = false;
            this.AutoReconnect = false;
        }

        /// <summary>
        /// Constructor for a bluetooth connection.
        /// </summary>
        /// <param name="baudRate">Baud rate</param>
        /// <param name="parity">Parity to use</param>
        /// <param name="dataBits">Number of databits</param>
        /// <param name="stopBits">Number of stopbits</param>
        /// <param name="handshake">Communication handshake to use</param>
        /// <param name="deviceName">The name of the device to connect with</param>
        public ConnectionInfo(int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, string deviceName)
        {
            // The Bluetooth constructor leaves the port name unset, so a port has to be assigned
            // through PortName before the serial settings can be used on a port.
            this.baudRate = baudRate;
            this.parity = parity;
            this.dataBits = dataBits;
            this.stopBits = stopBits;
            this.handshake = handshake;
            this.deviceName = deviceName;
            this.IdleDisconnect = false;
            this.AutoReconnect = false;
        }

        /// <summary>
        /// Constructor taking only a device name.
        /// </summary>
        /// <param name="deviceName">The name of the device to connect to</param>
        public ConnectionInfo(string deviceName)
        {
            // Every setting except the device name keeps its default, and both flags are cleared.
            this.deviceName = deviceName;
            this.IdleDisconnect = false;
            this.AutoReconnect = false;
        }

        /// <summary>
        /// Constructor taking the serial settings as strings.
        /// </summary>
        /// <param name="portName">COM port name</param>
        /// <param name="baudRate">Baud rate</param>
        /// <param name="parity">Parity to use</param>
        /// <param name="dataBits">Number of databits</param>
        /// <param name="stopBits">Number of stopbits</param>
        /// <param name="handshake">Communication handshake to use</param>
        /// <param name="telephoneNumber">Telephone number to dial</param>
        /// <param name="iPAddress">IP Address of the device to connect to</param>
        /// <param name="mACAddress">MAC Address of the device to connect to</param>
        /// <param name="portNumber">TCP port of the device to connect to</param>
        /// <param name="deviceName">The name of the device to connect with</param>
        /// <param name="disconnect">Disconnect when idle</param>
        /// <param name="reconnect">Auto reconnect if the connection is lost</param>
        public ConnectionInfo(string portName, int baudRate, string parity, string dataBits, string stopBits, string handshake, string telephoneNumber, string iPAddress, string mACAddress, int portNumber, string deviceName, bool disconnect, bool reconnect)
        {
            this.portName = portName;
            this.baudRate = baudRate;

            // Each string setting is parsed only when it is present, and a null leaves that field
            // at its default. A string that is present but malformed is not caught and throws,
            // unlike the string property setters below. Enum names are matched case-insensitively,
            // so "even" gives Parity.Even.
            if (parity != null)
                this.parity = (Parity)Enum.Parse(typeof(Parity), parity, true);
            if (dataBits != null)
                this.dataBits = int.Parse(dataBits);
            if (stopBits != null)
                this.stopBits = (StopBits)Enum.Parse(typeof(StopBits), stopBits, true);
            if (handshake != null)
                this.handshake = (Handshake)Enum.Parse(typeof(Handshake), handshake, true);

            this.telephoneNumber = telephoneNumber;
            this.iPAddress = iPAddress;
            this.macAddress = mACAddress;
            this.portNumber = portNumber;
            this.deviceName = deviceName;
            // Unlike the other constructors, both flags are taken from the caller, with no default
            // for the connection kind.
            this.autoReconnect = reconnect;
            this.idleDisconnect = disconnect;
        }

        #region Properties

        /// <summary>
        /// Gets or sets the port name.
        /// </summary>
        public string PortName
        {
            get { return portName; }
            set { portName = value; }
        }

        /// <summary>
        /// Gets or sets the baud rate.
        /// </summary>
        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }

        /// <summary>
        /// Gets or sets the parity.
        /// </summary>
        public Parity Parity
        {
            get { return parity; }
            set { parity = value; }
        }

        /// <summary>
        /// Gets or sets the string representation of the parity.
        /// </summary>
        [XmlIgnore]
        public string ParityString
        {
            get { return parity.ToString(); }
            set
            {
                // An unparseable or null value is ignored, so the previous parity is kept and no
                // exception reaches data binding. Case is ignored, so "none" sets Parity.None.
                // Enum.Parse also accepts a numeric string outside the defined range, which is
                // stored as is.
                try
                {
                    parity = (Parity)Enum.Parse(typeof(Parity), value, true);
                }
                catch (InvalidCastException) { }
                catch (ArgumentNullException) { }
                catch (ArgumentException) { }
            }
        }

        /// <summary>
        /// Gets or sets the stop count.
        /// </summary>
        public StopBits StopBits
        {
            get { return stopBits; }
            set { stopBits = value; }
        }

        /// <summary>
        /// Gets or sets the string representation of the stop count.
        /// </summary>
        [XmlIgnore]
        public string StopBitsString
        {
            get { return stopBits.ToString(); }
            set
            {
                // Follows the same rule as ParityString: a bad or null input keeps the current
                // stop bits and is silently discarded.
                try
                {
                    stopBits = (StopBits)Enum.Parse(typeof(StopBits), value, true);
                }
                catch (InvalidCastException) { }
                catch (ArgumentNullException) { }
                catch (ArgumentException) { }
            }
        }
        /// <summary>
        /// Gets or sets the handshake.
        /// </summary>
        public Handshake Handshake
        {
            get { return handshake; }
            set { handshake = value; }
        }

        /// <summary>
        /// Gets or sets the string representation of the handshake.
        /// </summary>
        [XmlIgnore]
        public string HandshakeString
        {
            get { return handshake.ToString(); }
            set
            {
                // Follows the same rule as ParityString: a bad or null input keeps the current
                // handshake and is silently discarded.
                try
                {
                    handshake = (Handshake)Enum.Parse(typeof(Handshake), value, true);
                }
                catch (InvalidCastException) { }
                catch (ArgumentNullException) { }
                catch (ArgumentException) { }
            }
        }

        /// <summary>
        /// Gets or sets the data bits count.
        /// </summary>
        public int DataBits
        {
            get { return dataBits; }
            set { dataBits = value; }
        }

        /// <summary>
        /// Gets or sets the telephone number.
        /// </summary>
        public string TelephoneNumber
        {
            get { return telephoneNumber; }
            set { telephoneNumber = value; }
        }

        /// <summary>
        /// Gets or sets the IP Address.
        /// </summary>
        public string IPAddress
        {
            get { return iPAddress; }
            set { iPAddress = value; }
        }

        /// <summary>
        /// Gets or sets the MAC Address.
        /// </summary>
        public string MacAddress
        {
            get { return macAddress; }
            set { macAddress = value; }
        }

        /// <summary>
        /// Gets or sets the device name.
        /// </summary>
        public string DeviceName
        {
            get { return deviceName; }
            set { deviceName = value; }
        }

        /// <summary>
        /// Gets or sets the TCP port number.
        /// </summary>
        public int PortNumber
        {
            get { return portNumber; }
            set { portNumber = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to automatically reconnect if the connection is lost.
        /// </summary>
        public bool AutoReconnect
        {
            get { return autoReconnect; }
            set { autoReconnect = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the connection should automatically disconnect.
        /// </summary>
        public bool IdleDisconnect
        {
            get { return idleDisconnect; }
            set { idleDisconnect = value; }
        }
        #endregion
    }
}
