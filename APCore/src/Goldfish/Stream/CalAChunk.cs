using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Calibration ("cala", key "cal"). Levels in dB, sensitivity in mV/Pa.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CalAChunk
    {
        public uint lastUserCalibration;
        public uint lastFactoryCalibration;
        public float expectedCalLevel;
        public float calGain;
        public float micSensitivity;
        public float threshold;
        public float overloadPoint;
        public float noiseCorrectionA;
        public float noiseCorrectionC;
        public float noiseCorrectionZ;
        public float leftChannelOffset;
        public float rightChannelOffset;
        public float rightChannelGain;

        /// <summary>
        /// Time of the last calibration made by the user.
        /// </summary>
        public DateTime LastUserCalibration
        {
            get { return GFWaveStream.Epoch.AddSeconds(lastUserCalibration); }
            set { lastUserCalibration = GFWaveStream.ToSeconds(value); }
        }

        /// <summary>
        /// Time of the last factory calibration.
        /// </summary>
        public DateTime LastFactoryCalibration
        {
            get { return GFWaveStream.Epoch.AddSeconds(lastFactoryCalibration); }
            set { lastFactoryCalibration = GFWaveStream.ToSeconds(value); }
        }
    }
}
