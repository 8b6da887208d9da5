// The meter on USB shows up as a drive and carries its text commands on a second channel.
// Which drives are meters, and where each one's command channel answers, comes from the
// setting LANLELIA_USB2_DRIVES (environment): "folder@port" entries separated by ';', the
// folder standing in for the drive's root and the port for the command channel on this machine
// (loopback only). Without the setting no drive is listed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace LanleLia.Squid.Communication
{
    /// <summary>
    /// USB connection to a meter that shows up as a drive ("USB2"): files are read from the drive,
    /// commands go over its command channel.
    /// </summary>
    internal class USB2 : TCPIP
    {
        /// <summary>
        /// Environment setting listing the meter drives ("folder@port;...").
        /// </summary>
        public const string DRIVES_SETTING = "LANLELIA_USB2_DRIVES";

        #region Members
        protected string deviceName;
        #endregion Members

        #region Constructor
        /// <summary>
        /// Public constructor
        /// </summary>
        public USB2()
            : base()
        {
            type = "USB2";
        }

        /// <summary>
        /// USB2 constructor
        /// </summary>
        /// <param name="connInfo">the user data for the drive.</param>
        public USB2(ConnectionInfo connInfo)
            : base(connInfo as UsbConnectionInformation ?? new UsbConnectionInformation(connInfo.DeviceName))
        {
            type = "USB2";
            deviceName = connInfo.DeviceName;
        }

        /// <summary>
        /// Creates a new USB2 connection.
        /// </summary>
        public override Connection Create(ConnectionInfo connInfo)
        {
            return new USB2(connInfo);
        }
        #endregion Constructor

        #region Connect & Disconnect
        /// <summary>
        /// Finds the drive among the meter drives and opens its command channel.
        /// </summary>
        public override bool Connect()
        {
            int port;
            if (!Drives().TryGetValue(deviceName ?? "", out port) || !File.Exists(deviceName + "setting"))
            {
                throw new CommunicationException("DeviceNotFound");
            }
            client = Open(IPAddress.Loopback.ToString(), port);
            return Open(client.GetStream());
        }

        /// <summary>
        /// Connected while the command channel is and the drive is there.
        /// </summary>
        public override bool IsConnected
        {
            get { return base.IsConnected && Directory.Exists(deviceName); }
        }
        #endregion Connect & Disconnect

        #region Data Members
        /// <summary>
        /// The roots of the meter drives that hold a settings file.
        /// </summary>
        public override string[] ListDevices()
        {
            List<string> names = new List<string>();
            foreach (string drive in Drives().Keys)
            {
                if (File.Exists(drive + "setting"))
                {
                    names.Add(drive);
                }
            }
            return names.ToArray();
        }

        /// <summary>
        /// The meter drives of the setting, each root ending in a separator, with the port of its
        /// command channel.
        /// </summary>
        private static Dictionary<string, int> Drives()
        {
            Dictionary<string, int> drives = new Dictionary<string, int>();
            string setting = Environment.GetEnvironmentVariable(DRIVES_SETTING);
            if (string.IsNullOrEmpty(setting))
            {
                return drives;
            }
            foreach (string entry in setting.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int at = entry.LastIndexOf('@');
                int port;
                if (at > 0 && int.TryParse(entry.Substring(at + 1), out port))
                {
                    string root = entry.Substring(0, at);
                    if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        root += Path.DirectorySeparatorChar;
                    }
                    drives[root] = port;
                }
            }
            return drives;
        }

        /// <summary>
        /// Used to create a custom USB2 connection.
        /// </summary>
        public override ConnectionInfo CreateCustomConnInfo(string value, ConnectionInfo original)
        {
            original.DeviceName = value;
            return original;
        }

        /// <summary>
        /// Returns true: meter drives are found by their settings file.
        /// </summary>
        public override bool SupportsAutoDetect
        {
            get { return true; }
        }

        /// <summary>
        /// USB is the direct link, so it comes first (0) among the connection plugins.
        /// </summary>
        public override int Priority
        {
            get { return 0; }
        }
        #endregion Data Members
    }
}
