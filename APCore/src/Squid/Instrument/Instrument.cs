using System;
using System.Collections.Generic;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Data;

namespace LanleLia.Squid.Instrument
{
    /// <summary>
    /// Base of every instrument driver. PluginLoader keeps one instance of each driver found in the
    /// plugins folder as a prototype; Create makes the working instance for a connection and a
    /// core. The driver raises StatusChanged and LevelChanged through the Invoke methods, and Core
    /// relays them to its own listeners.
    /// </summary>
    public abstract class Instrument
    {
        protected Connection connection;
        protected Core core;
        protected string type;
        protected string[] supportedMeasurementTypes;
        protected string[] supportedConnectionTypes;

        public delegate void LevelChangedEventHandler(Instrument sender);
        public delegate void StatusChangedEventHandler(Instrument sender);
        public delegate void AlarmEventHandler(Instrument sender);
        /// <summary>
        /// The message is a localisation key, or null for a general command error.
        /// </summary>
        public delegate void ErrorEventHandler(Instrument sender, string message);
        public delegate void DownloadCompleteEventHandler(Instrument sender, string type, string status);
        public delegate void CalibrationCompleteEventHandler(Instrument sender, string status, float correction);

        public event LevelChangedEventHandler LevelChanged;
        public event StatusChangedEventHandler StatusChanged;
        public event AlarmEventHandler Alarm;
        public event ErrorEventHandler Error;
        public event DownloadCompleteEventHandler DownloadComplete;
        public event CalibrationCompleteEventHandler CalibrationComplete;

        /// <summary>
        /// What a live value is: a running level, a band level, an overall value and so on.
        /// </summary>
        public enum LiveDataCategory { Sequence, Seconds, Octave, Millesconds };

        /// <summary>
        /// One kind of live value an instrument can send, such as "LAF" in category Sequence.
        /// </summary>
        public class LiveDataType
        {
            public LiveDataCategory category;
            public string type;

            public override string ToString()
            {
                return type;
            }
        }

        /// <summary>
        /// Both arguments may be null: the prototype that PluginLoader creates has neither.
        /// </summary>
        protected Instrument(Connection conn, Core core)
        {
            this.connection = conn;
            this.core = core;
            this.type = "";
            this.supportedMeasurementTypes = new string[0];
            this.supportedConnectionTypes = new string[0];
        }

        public abstract Instrument Create(Connection conn, Core core);

        /// <summary>
        /// The instrument type, such as "CR:100"; stored instrument records are matched to their
        /// driver by it.
        /// </summary>
        public string Type
        {
            get { return type; }
        }

        public string[] SupportedMeasurementTypes
        {
            get { return supportedMeasurementTypes; }
        }

        public virtual bool IsConnected
        {
            get { return connection != null && connection.IsConnected; }
        }

        /// <summary>
        /// Opens the connection. Drivers call this first and then start talking to the device.
        /// </summary>
        public virtual void Connect()
        {
            if (connection == null)
            {
                throw new CommunicationException("ConnectionError");
            }
            if (!connection.Connect())
            {
                throw new CommunicationException("UnableToOpenPort");
            }
        }

        public virtual void Disconnect()
        {
            if (connection != null)
            {
                connection.Disconnect();
            }
        }

        protected void InvokeStatusChanged(Instrument sender)
        {
            StatusChangedEventHandler handler = StatusChanged;
            if (handler != null)
            {
                handler(sender);
            }
        }

        protected void InvokeLevelChanged(Instrument sender)
        {
            LevelChangedEventHandler handler = LevelChanged;
            if (handler != null)
            {
                handler(sender);
            }
        }

        public abstract int UniqueIdentifier { get; set; }
        public abstract string Name { get; }
        public abstract string SubType { get; }
        public abstract string SerialNumber { get; set; }
        public abstract string StatusMessage { get; }
        public abstract IList<AcousticValue> LiveData { get; }

        /// <summary>
        /// Drivers without live data types have none and no default; SetLiveDataType is then
        /// not supported.
        /// </summary>
        public virtual IList<LiveDataType> SupportedLiveDataTypes
        {
            get { return new List<LiveDataType>(); }
        }

        public virtual string DefaultLiveDataType
        {
            get { return null; }
        }

        public virtual void SetLiveDataType(string[] types)
        {
            throw new NotSupportedException();
        }

        public abstract void EnableLiveData(bool enabled);
        public abstract float[] GetRecentTimeHistory(string name, int length);
        public abstract DateTime ReadRTC();
        public abstract DateTime SetRTC(DateTime time);
        public abstract void Calibrate(bool correct);

        /// <summary>
        /// Calibrates and returns the result text; only instruments that report one support it.
        /// </summary>
        public virtual string Calibrate()
        {
            throw new NotSupportedException();
        }

        public abstract void ForceReset();
        public abstract void Reset(bool hard);
        public abstract bool Compatible(string response);
        public abstract string GetSettings(string name);
        public abstract void SetSettings(string name, string settings);
        public abstract void CustomCommand(string name, params object[] arg);
        public abstract ConnectionInfo[] DefaultConnectionInfo();
        public abstract void GetMeasurements(DateTime from, DateTime to, string type);
        public abstract void CancelCommand();
        protected abstract void CleanUp();

        public virtual string[] GetCurrentAlarms()
        {
            throw new NotSupportedException();
        }

        public virtual void StartMeasurement()
        {
            throw new NotSupportedException();
        }

        public virtual void StopMeasurement()
        {
            throw new NotSupportedException();
        }

        public virtual string GetMemoryContents(int start, int length)
        {
            throw new NotSupportedException();
        }

        public virtual bool WriteMemory(int start, string data)
        {
            throw new NotSupportedException();
        }

        public override string ToString()
        {
            return type;
        }
    }
}
