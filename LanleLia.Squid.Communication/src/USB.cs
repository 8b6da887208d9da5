using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using FTD2XX_NET;

namespace LanleLia.Squid.Communication
{
    /// <summary>
    /// USB connection.
    /// </summary>
    internal class USB : Connection
    {
	private const string LOGGER_CATEGORY_ERROR = "Error.USB";
	/// <summary>
	/// Size of each read buffer, which is also the maximum number of bytes taken per read.
	/// </summary>
	private const int BLOCK_SIZE = 1024;
        #region Members
        protected string deviceName;
        protected FTDI ftdi;
        #endregion Members
        #region Constructor
        /// <summary>
        /// Public constructor
        /// </summary>
        public USB()
            : base()
        {
            type = "USB";
        }
        /// <summary>
        /// USB constructor
        /// </summary>
        /// <param name="connInfo">the user data for the device name, baud rate, etc.</param>
        public USB(ConnectionInfo connInfo)
            : base(connInfo)
        {
            type = "USB";
            deviceName = connInfo.DeviceName;
            ftdi = new FTDI();
        }

        /// <summary>
        /// Creates a new USB connection.
        /// </summary>
        /// <param name="connInfo">the user data for the devicename, etc.</param>
        /// <returns>USB connection.</returns>
        public override Connection Create(ConnectionInfo connInfo)
        {
            return new USB(connInfo);
        }
        #endregion Constructor


        #region Connect & Disconnect
        /// <summary>
        /// Opens the communication line.
        /// </summary>
        /// <returns>weather or not the connection is successful</returns>
        public override bool Connect()
        {
            try
            {
                //look for the device with the corrent name, and return its location index
                string[] devices = ListDevices();
                int deviceIndex = -1; //-1 => device not found
                for (int i = 0; i < devices.Length; i++)
                {
                    // Matching is by exact description and the first match wins. The position in
                    // the list is used as the index for OpenByIndex, so both must come from the
                    // same enumeration order.
                    if (devices[i] == deviceName)
                    {
                        deviceIndex = i;
                        break;
                    }
                }
                // If no attached adapter has that description, nothing is opened.
                if (deviceIndex == -1)
                {
                    throw new CommunicationException("DeviceNotFound");
                }

                //now open the device with the known address
                try{
                     FTDI.FT_STATUS openStatus = ftdi.OpenByIndex((uint)deviceIndex);
                     if (openStatus != FTDI.FT_STATUS.FT_OK)
                     {
                         throw new IOException(openStatus.ToString());
                     }
                }
                catch (System.IO.IOException ex)
                {
                    throw new CommunicationException("UnableToOpenPort", ex);
                }
                //configure the port
                ftdi.SetBaudRate((uint)connInfo.BaudRate);
                // 8 data bits, one stop bit, no parity.
                ftdi.SetDataCharacteristics(0x08, 0x00, 0x00);
                // No hardware or software flow control.
                ftdi.SetFlowControl(0x00, 0x00, 0x00);
                // Read and write calls return after at most 500 ms, so the receive loop can
                // re-check the connection state.
                ftdi.SetTimeouts(500, 500);
                // A 2 ms latency timer passes short messages to the host quickly instead of
                // holding them in the adapter.
                ftdi.SetLatency(2);
                // The base state is marked connected only after the port is opened and configured.
                return base.Connect();
            }
            catch (NotSupportedException ex)
            {
                throw new CommunicationException("DriverNotInstalled",ex);
            }
            
        }

        /// <summary>
        /// Closes the communication line.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                ftdi.Close();
            }
            catch (System.IO.IOException)
            {
                //swallow since we know that we can't close a port that has been disconnected anyway
            }
            catch (NotSupportedException)
            {
                //swallow since we know that we can't close a port that has been disconnected anyway
            }
            // This runs even when closing fails with a swallowed exception, so the receive loop
            // still sees the disconnect.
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
        /// Test if the connection is still open.
        /// </summary>
        /// <returns>True = Open, False = Closed</returns>
        public override bool IsConnected
        {
            get
            {
                // Both the base state and the driver handle must report open.
                return base.IsConnected && ftdi.IsOpen;
            }
        }

        #endregion Connect & Disconnect

        #region Send & Receive
        /// <summary>
        /// Sends data to the USB device.
        /// </summary>
        /// <param name="data">The data to be written in bytes.</param>
        /// <returns>The number of bytes written.</returns>
        public override int Send(byte[] data)
        {
            try
            {
                uint bytesWritten = 0;

                //send the data
                FTDI.FT_STATUS status = ftdi.Write(data, data.Length, ref bytesWritten);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    throw new IOException(status.ToString());
                }


                StringBuilder sb = new StringBuilder();
                foreach (byte chr in data)
                {
                    // For the log, each byte maps directly to one char, unlike the decoding used
                    // on receive.
                    sb.Append((char)chr);
                }
                LogComms("USB-TX: " + sb.ToString());

                // This can be less than data.Length. The caller gets the actual count.
                return (int)bytesWritten;
            }
            catch (IOException ex)
            {
                throw new CommunicationException("ConnectionError", ex);
            }
            catch (NotSupportedException ex)
            {
                throw new CommunicationException("DriverNotInstalled", ex);
            }
        }

        /// <summary>
        /// Enumerate all the connected USB devices.
        /// </summary>
        /// <returns>list of devices</returns>
        public override string[] ListDevices()
        {
            FTDI device = new FTDI();
            uint numDevices = 0;
            device.GetNumberOfDevices(ref numDevices);
            // The array is sized from the reported device count. With zero devices it is empty and
            // no name can match.
            FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
            device.GetDeviceList(deviceList);
            List<string> namesList = new List<string>();
            foreach (FTDI.FT_DEVICE_INFO_NODE dev in deviceList)
            {
                namesList.Add(dev.Description);
            }
            return namesList.ToArray();
        }

        /// <summary>
        /// Listen mode is not supported.
        /// </summary>
        public override bool Listen()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Data receiving who reads the data from the communication line.
        /// </summary>
        protected override void Receive()
        {
	    // Counts consecutive failed reads.
	    int numberOfTries= 0;

            try
            {
                StringBuilder line = new StringBuilder();
                // The loop stops once the base connection reports disconnected, for example after
                // Disconnect.
                while (base.IsConnected)
                {
		            byte[] input = new byte[BLOCK_SIZE];
                    uint bytesRead = 0;

                    //read stuff
                    try
                    {
                        FTDI.FT_STATUS status = ftdi.Read(input, 1024, ref bytesRead);
                        if (status != FTDI.FT_STATUS.FT_OK)
                        {
                            throw new IOException(status.ToString());
                        }
                        // A successful read resets the counter, so only consecutive failures count
                        // toward the limit.
                        numberOfTries = 0;
                    }
                    catch (System.IO.IOException)
                    {
			            numberOfTries++;
                        // Ten failed reads in a row close the connection and end the receive loop.
                        if (numberOfTries >= 10)
                        {
	                	    this.Disconnect();
	                	    return;
		                }
                    }

                    // A failed read leaves bytesRead at 0, so failures also wait here before
                    // retrying. The sleep keeps the loop from spinning while the device is idle.
                    if(bytesRead == 0)
                    {
                        //wait a bit
                        System.Threading.Thread.Sleep(10);
                    }
                    else
                    {
                        for (int i = 0; i < bytesRead; i++)
                        {
                            // Each byte is decoded on its own, so a multi-byte character would not
                            // come through whole. A newline byte ends a message, and the newline
                            // stays in the message. A partial line carries over into the next
                            // read.
                            line.Append(LanleLia.Extra.Converter.ENCODING.GetChars(input, i, 1)[0]);
                            if (input[i] == '\n')
                            {
                                DoBlock(line);
                                line.Length = 0;
                            }
                        }
                    }
                }

            }
            catch (NotSupportedException )
            {
                //swallow since we know that we can't read a port that has been disconnected anyway
            }
        }

        /// <summary>
        /// Puts a received block in the queue.
        /// </summary>
        private void DoBlock(StringBuilder block)
        {
            // Empty blocks are not queued and raise no event.
            if (block.Length > 0)
            {
                // The buffer is shared with readers on other threads, so it is only touched under
                // bufferLock.
                lock (bufferLock)
                {
                    buffer.Enqueue(block.ToString());
                }
                // The event is raised after the enqueue, so handlers find the message already in
                // the buffer.
                InvokeDataReceived();
                this.LogComms("USB-RX: " + block.ToString());

            }
        }
        #endregion Send & Receive

        #region Data Members
        /// <summary>
        /// Used to create a custom USB connection.
        /// </summary>
        /// <param name="value">the devicename of the custom address to get.</param>
        /// <param name="original">the original connectioninfo coming in via plconnections.</param>
        /// <returns>an USB connection info.</returns>
        public override ConnectionInfo CreateCustomConnInfo(string value, ConnectionInfo original)
        {
            // The passed-in object is changed and returned, not a copy.
            original.DeviceName = value;
            return original;
        }
        /// <summary>
        /// Returns true because USB supports it.
        /// </summary>
        public override bool SupportsAutoDetect
        {
            get { return true;}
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
