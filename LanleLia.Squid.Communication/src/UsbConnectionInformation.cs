using System;

namespace LanleLia.Squid.Communication
{
    /// <summary>
    /// Connection info of a meter connected as a drive ("USB2"): the device name is the root of
    /// the drive, ending in a separator, so that file names can be put straight after it.
    /// </summary>
    [Serializable()]
    public class UsbConnectionInformation : ConnectionInfo
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public UsbConnectionInformation()
        {
        }

        /// <summary>
        /// Constructor taking the root of the drive.
        /// </summary>
        /// <param name="deviceName">the root of the drive</param>
        public UsbConnectionInformation(string deviceName)
            : base(deviceName)
        {
        }
    }
}
