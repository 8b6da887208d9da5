// Stand-in for the FTDI D2XX managed driver (FTD2XX_NET), which no registry serves. There is no
// USB adapter behind it: the environment variable FTD2XX_NET_DEVICES lists simulated devices as
// "description@port" entries separated by ';', each answering on that TCP port of this machine
// (loopback only). Without the setting no device is listed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FTD2XX_NET
{
    /// <summary>
    /// One FTDI device: lists the devices, opens one and carries its bytes.
    /// </summary>
    public class FTDI
    {
        /// <summary>
        /// Environment variable listing the simulated devices ("description@port;...").
        /// </summary>
        public const string DEVICES_SETTING = "FTD2XX_NET_DEVICES";

        private TcpClient client;
        private NetworkStream stream;
        private int readTimeout = 500;

        /// <summary>
        /// Result of each driver call.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INVALID_PARAMETER
        }

        /// <summary>
        /// What the device list tells of one device.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
        }

        /// <summary>
        /// True while a device is open.
        /// </summary>
        public bool IsOpen
        {
            get { return client != null && client.Connected; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Devices().Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fills the list, sized to the number of devices, with one entry per device.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<KeyValuePair<string, int>> devices = Devices();
            if (devicelist.Length < devices.Count)
            {
                return FT_STATUS.FT_INVALID_PARAMETER;
            }
            for (int i = 0; i < devices.Count; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE { Description = devices[i].Key };
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Opens the device at this place of the device list: connects to its port on this machine.
        /// </summary>
        public FT_STATUS OpenByIndex(uint index)
        {
            List<KeyValuePair<string, int>> devices = Devices();
            if (index >= devices.Count)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            try
            {
                client = new TcpClient();
                client.Connect(IPAddress.Loopback, devices[(int)index].Value);
                stream = client.GetStream();
                return FT_STATUS.FT_OK;
            }
            catch (SocketException)
            {
                client = null;
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
        }

        /// <summary>
        /// The simulated line has no baud rate; the call only needs an open device.
        /// </summary>
        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return OpenStatus();
        }

        /// <summary>
        /// The simulated line carries whole bytes; the call only needs an open device.
        /// </summary>
        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity)
        {
            return OpenStatus();
        }

        /// <summary>
        /// The simulated line needs no flow control; the call only needs an open device.
        /// </summary>
        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff)
        {
            return OpenStatus();
        }

        /// <summary>
        /// Sets how long (ms) a read waits for data and a write may take.
        /// </summary>
        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            this.readTimeout = (int)readTimeout;
            stream.WriteTimeout = (int)writeTimeout;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Bytes pass on at once over the simulated line; the call only needs an open device.
        /// </summary>
        public FT_STATUS SetLatency(byte latency)
        {
            return OpenStatus();
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            try
            {
                stream.Write(dataBuffer, 0, numBytesToWrite);
                numBytesWritten = (uint)numBytesToWrite;
                return FT_STATUS.FT_OK;
            }
            catch (IOException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        /// <summary>
        /// Reads what has arrived, up to numBytesToRead, waiting up to the read timeout for the
        /// first byte; none within it gives 0 bytes. A device that went away gives FT_IO_ERROR.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            // The device may be closed from another thread while a read waits.
            TcpClient open = client;
            NetworkStream from = stream;
            if (open == null || from == null || !open.Connected)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            try
            {
                if (!open.Client.Poll(readTimeout * 1000, SelectMode.SelectRead))
                {
                    return FT_STATUS.FT_OK;
                }
                int read = from.Read(dataBuffer, 0, (int)Math.Min(numBytesToRead, (uint)dataBuffer.Length));
                if (read == 0)
                {
                    return FT_STATUS.FT_IO_ERROR;
                }
                numBytesRead = (uint)read;
                return FT_STATUS.FT_OK;
            }
            catch (IOException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            catch (ObjectDisposedException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        public FT_STATUS Close()
        {
            if (client == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            client.Close();
            client = null;
            stream = null;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS OpenStatus()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
        }

        /// <summary>
        /// The devices the setting lists: description and port, in the setting's order.
        /// </summary>
        private static List<KeyValuePair<string, int>> Devices()
        {
            List<KeyValuePair<string, int>> devices = new List<KeyValuePair<string, int>>();
            string setting = Environment.GetEnvironmentVariable(DEVICES_SETTING);
            if (string.IsNullOrEmpty(setting))
            {
                return devices;
            }
            foreach (string entry in setting.Split(';'))
            {
                int at = entry.LastIndexOf('@');
                int port;
                if (at > 0 && int.TryParse(entry.Substring(at + 1), out port))
                {
                    devices.Add(new KeyValuePair<string, int>(entry.Substring(0, at), port));
                }
            }
            return devices;
        }
    }
}
