/*
 * Serves as the shared base for sound level meters built on Instrument. Subclasses supply the
 * meter-specific listing, download, status and state members, while this class holds a
 * status-polling loop, event raising and small value classes for modem, battery, memory and GPS
 * state. The loop in ForceEventUpdateThreads is meant to run on updateTask, and it calls
 * ForceStatusUpdate whenever no status event has been raised for NumberOfSecondsBetweenUpdates
 * seconds. The protected Fire methods are the other half of that loop: each raises its event and
 * stamps StatusLastUpdated, which postpones the next forced update. Optional features default to
 * throwing NotSupportedException or returning empty values, and meters override them.
 */
using System;
using System.Threading.Tasks;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Database;

namespace LanleLia.Squid.Instrument
{
    public abstract class SLM : Instrument
    {
        /// <summary>
        /// The constructors create this task but do not start it, so ForceEventUpdateThreads runs
        /// on it only after something calls Start.
        /// </summary>
        public Task updateTask;

        /// <summary>
        /// Seconds without any Fire call before the polling loop forces a status update.
        /// </summary>
        protected int NumberOfSecondsBetweenUpdates = 30;
        /// <summary>
        /// Every Fire method stamps this, and ForceEventUpdateThreads reads it to decide when to
        /// poll.
        /// </summary>
        protected DateTime StatusLastUpdated;
        private NoiseSystem currentNoiseSystem;

        /// <summary>
        /// Chains to the two-argument constructor with no connection or core, which already creates
        /// updateTask. The null check below then finds it set, and only the two Fire calls run
        /// again.
        /// </summary>
        public SLM()
            : this(null, null)
        {
            if (updateTask == null)
            {
                updateTask = new Task(() => { ForceEventUpdateThreads(); });
            }
            FireMemoryChanged(null);
            FireBatteryChanged(null);
        }

        private bool autoStoreInstrument = true;

        public SLM(Connection conn, Core core)
            : base(conn, core)
        {
            if (updateTask == null)
            {
                updateTask = new Task(() => { ForceEventUpdateThreads(); });
            }
            // Their lasting effect here is to stamp StatusLastUpdated, which puts the first forced
            // status update NumberOfSecondsBetweenUpdates seconds away.
            FireMemoryChanged(null);
            FireBatteryChanged(null);
        }

        /// <summary>
        /// Polls every 100 ms while connected and skips the check while the connection is in binary
        /// mode. Example: with the stamp at t = 0 and the default 30 s, the first pass after t = 30
        /// s calls ForceStatusUpdate. If that leads to a Fire call, the clock restarts; if not, the
        /// condition stays true and the call repeats on every pass. A NotSupportedException from
        /// any call in the loop ends the method quietly.
        /// </summary>
        public void ForceEventUpdateThreads()
        {
            try
            {
                while (IsConnected)
                {
                    if (!connection.BinaryMode)
                    {
                        if (StatusLastUpdated.AddSeconds(NumberOfSecondsBetweenUpdates) < DateTime.Now)
                        {
                            ForceStatusUpdate();
                        }
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (NotSupportedException) { }
        }

        /// <summary>
        /// Meters that clear their memory by command override this.
        /// </summary>
        public virtual void ClearMemory()
        {
            throw new NotSupportedException();
        }
        public abstract SLM[] ListInstruments(Core core, Connection[] connectionPlugins);

        public abstract void ListMeasurements();
        public abstract void ListMoreMeasurements();

        public abstract void GetMeasurements(int[] measurementNumbers, string type);
        public abstract void GetMeasurements(int measurementNumber, int[] subNumbers, string type);

        public abstract bool GetMeasurement(int measurementNumber, DateTime startTime, DateTime endTime, string type);

        /// <summary>
        /// Meters that report their measurement status on request override this (see
        /// SupportsMeasurementStatus).
        /// </summary>
        public virtual void MeasurementStatus()
        {
            throw new NotSupportedException();
        }
        public abstract bool SupportsMeasurementStatus { get; }

        public event EventHandler<EventArgs> memoryChanged;
        public event EventHandler<EventArgs> batteryChanged;
        /// <summary>
        /// Raised only through FireMeasStatusChanged, just as memoryChanged and batteryChanged go
        /// through their own Fire methods; each of those also restarts the polling clock.
        /// </summary>
        public event EventHandler<EventArgs> measStatus;

        /// <summary>
        /// Holds the modem connection type and signal strength. The parameterless constructor marks
        /// the modem as not supported, and the other sets both values and clears that flag.
        /// </summary>
        public class ModemState
        {
            bool notSupported;
            string connectionType;
            int signalStrength;

            public ModemState()
            {
                notSupported = true;
            }

            public ModemState(string connectionType, int signalStrength)
            {
                this.connectionType = connectionType;
                this.signalStrength = signalStrength;
                notSupported = false;
            }

            public string ConnectionType
            {
                get { return connectionType; }
            }

            public int SignalStrength
            {
                get { return signalStrength; }
            }

            public bool NotSupported
            {
                get { return notSupported; }
            }
        }

        /// <summary>
        /// Holds a battery report, and the parameterless constructor marks it not supported.
        /// External is true only for ExternalPower, so a meter running on ExternalBattery reports
        /// External as false.
        /// </summary>
        public class BatteryState
        {
            bool notSupported;
            int internalLevel;
            float externalVoltage = 0; //!< Voltage from battery
            float externalCurrentUsed = 0; //!< Amount of Current used in Amps/h
            bool charging;
            PowerSource source;

            public enum PowerSource { InternalBattery, ExternalBattery, ExternalPower };

            public event EventHandler<EventArgs> batteryChanged;

            public BatteryState()
            {
                notSupported = true;
            }

            public BatteryState(int internalLevel, float externalVoltage, bool charging, PowerSource source)
            {
                // The fields still hold their defaults (0 and false) here. Whichever way the test
                // goes, InternalLevel and Charging end up equal to the arguments.
                if (this.internalLevel != internalLevel || this.charging != charging)
                {
                    if (batteryChanged != null)
                    {
                        batteryChanged(this, null);
                    }

                    this.internalLevel = internalLevel;
                    this.charging = charging;
                }

                this.externalVoltage = externalVoltage;
                this.source = source;
                notSupported = false;
            }

            /// <summary>
            /// Does the same as the four-argument form and also stores the current drawn from the
            /// external battery, through the ExternalCurrentUsed setter.
            /// </summary>
            public BatteryState(int internalLevel, float externalVoltage, float externalCurrentUsed, bool charging, PowerSource source)
            {
                if (this.internalLevel != internalLevel || this.charging != charging)
                {
                    if (batteryChanged != null)
                    {
                        batteryChanged(this, null);
                    }

                    this.internalLevel = internalLevel;
                    this.charging = charging;
                }

                this.externalVoltage = externalVoltage;
                this.source = source;
                this.ExternalCurrentUsed = externalCurrentUsed;
                notSupported = false;
            }

            public int InternalLevel
            {
                get { return internalLevel; }
            }

            public float ExternalVoltage
            {
                get { return externalVoltage; }
                set { externalVoltage = value; }
            }

            public float ExternalCurrentUsed
            {
                get { return externalCurrentUsed; }
                set { externalCurrentUsed = value; }
            }

            public bool Charging
            {
                get { return charging; }
            }

            public PowerSource Source
            {
                get { return source; }
                set { source = value; }
            }

            public bool External
            {
                get { return source == PowerSource.ExternalPower; }
            }

            public bool NotSupported
            {
                get { return notSupported; }
            }
        }

        /// <summary>
        /// Holds a memory report as values on a 0 to 100 scale: memoryRemaining holds the free
        /// share and audioUsage the used share, and the properties derive the other side. Example:
        /// memRemaining 75 gives Free 75 and Used 25, and audioUsage 40 gives AudioUsed 40 and
        /// AudioFree 60.
        /// </summary>
        public class MemoryState
        {
            bool notSupported;
            float memoryRemaining;
            TimeSpan timeRemaining;
            float audioUsage;
            TimeSpan audioTimeRemaining;

            public event EventHandler<EventArgs> memoryChanged;

            public MemoryState()
            {
                notSupported = true;
            }

            public MemoryState(float memRemaining, TimeSpan timeRemaining)
            {
                // memoryRemaining starts at 0, so any non-zero memRemaining enters this branch.
                // With memRemaining 0 the branch is skipped, and TimeRemaining stays TimeSpan.Zero
                // whatever time was passed.
                if (memoryRemaining != memRemaining)
                {
                    if (memoryChanged != null)
                    {
                        memoryChanged(this, null);
                    }

                    memoryRemaining = memRemaining;
                    this.timeRemaining = timeRemaining;
                }
                notSupported = false;
            }

            public MemoryState(float memRemaining, TimeSpan timeRemaining, float audioUsage, TimeSpan audioRemaining)
            {
                if (memoryRemaining != memRemaining)
                {
                    if (memoryChanged != null)
                    {
                        memoryChanged(this, null);
                    }

                    memoryRemaining = memRemaining;
                    this.timeRemaining = timeRemaining;
                }

                // The audio values are stored unconditionally, unlike the memory pair above.
                this.audioUsage = audioUsage;
                audioTimeRemaining = audioRemaining;
                notSupported = false;
            }

            public float Used
            {
                get { return 100 - memoryRemaining; }
            }

            public float Free
            {
                get { return memoryRemaining; }
            }

            public TimeSpan TimeRemaining
            {
                get { return timeRemaining; }
            }

            public float AudioUsed
            {
                get { return audioUsage; }
            }

            public float AudioFree
            {
                get { return 100 - audioUsage; }
            }

            public TimeSpan AudioTimeRemaining
            {
                get { return audioTimeRemaining; }
            }

            public bool NotSupported
            {
                get { return notSupported; }
            }
        }



        /// <summary>
        /// Setting the noise system also sets AutoStoreInstrument: OldHub turns it on, AnalyzerPlus
        /// turns it off, and any other value leaves it as it was.
        /// </summary>
        public NoiseSystem CurrentNoiseSystem
        {
            get
            {
                return currentNoiseSystem;
            }
            set
            {
                currentNoiseSystem = value;
                switch (currentNoiseSystem)
                {
                    case NoiseSystem.OldHub:
                        AutoStoreInstrument = true;
                        break;
                    case NoiseSystem.AnalyzerPlus:
                        AutoStoreInstrument = false;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Two meters are equal when their SerialNumber values are equal, whatever connection or
        /// core each uses. GetHashCode hashes the same value, so hashed collections match SLM
        /// objects on serial number alone.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is SLM))
            {
                return false;
            }

            return (this.SerialNumber == ((SLM)obj).SerialNumber);
        }

        public override int GetHashCode()
        {
            return this.SerialNumber.GetHashCode();
        }

        /// <summary>
        /// Reads Type from the connection held by the base Instrument.
        /// </summary>
        public string ConnectionType
        {
            get { return connection.Type; }
        }

        /// <summary>
        /// Carries only a not-supported flag and a signal quality enum. Unlike the other state
        /// classes, its constructor leaves notSupported false.
        /// </summary>
        public class GPSState
        {
            bool notSupported;

            public enum SignalQualityEnum { None, Poor, Good, Excellent };

            public bool NotSupported
            {
                get { return notSupported; }
            }

            public GPSState()
            {
            }
        }

        public Connection Connection
        {
            get { return connection; }
        }

        /// <summary>
        /// Both communication methods default to doing nothing, so calling them on a meter that
        /// does not override them has no effect.
        /// </summary>
        public virtual void StopCommunication()
        { }

        public virtual void StartCommunication()
        { }


        /// <summary>
        /// These are the values that CurrentStatus reports and accepts.
        /// </summary>
        public enum Status { Running, Stopped, Paused, Idle, Busy, OFF };
        public abstract void MeasurementRestart();

        public abstract bool SupportsMeasurementRestart
        {
            get;
        }

        public abstract Status CurrentStatus { get; set; }
        /// <summary>
        /// The person, place and project the meter is measuring for. A meter that keeps none has
        /// none ("") and cannot be given one.
        /// </summary>
        public virtual string CurrentPerson
        {
            get { return ""; }
            set { throw new NotSupportedException(); }
        }

        public virtual string CurrentPlace
        {
            get { return ""; }
            set { throw new NotSupportedException(); }
        }

        public virtual string CurrentProject
        {
            get { return ""; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// How far a firmware upgrade run through CustomCommand has come; meters that upgrade that
        /// way override it.
        /// </summary>
        public virtual int UpgradePercentage
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public abstract Version FirmwareVersion { get; }
        public abstract bool FirstRun { get; }
        public abstract MemoryState Memory { get; }
        public abstract BatteryState Battery { get; }
        public abstract bool IsRunning { get; }
        public abstract bool IsPaused { get; }
        public abstract bool SoftwareUpdateRequired { get; }
        public abstract string CachePath { get; }
        public abstract float RunDuration { get; }

        public event EventHandler UpdateFirmware;
        /// <summary>
        /// Raises UpdateFirmware with empty arguments when any handler is attached; the method
        /// itself performs no upgrade.
        /// </summary>
        public void InvokeFirmwareUpdate()
        {
            if (UpdateFirmware != null)
            {
                UpdateFirmware(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// The CurrentNoiseSystem setter also sets this value, which starts as true.
        /// </summary>
        public bool AutoStoreInstrument
        {
            get { return autoStoreInstrument; }
            set { autoStoreInstrument = value; }
        }

        /// <summary>
        /// Gives a busy instrument the given time before it is asked again; returns early once the
        /// instrument is disconnected.
        /// </summary>
        public void BusyWait(int milliseconds)
        {
            // Example: BusyWait(1000) sleeps in 100 ms steps, so it returns after about ten checks
            // and up to about 100 ms late. It also returns at the first check that finds the
            // instrument disconnected.
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (IsConnected && DateTime.Now < until)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public event EventHandler Disconnected;

        /// <summary>
        /// Runs the base disconnect first and then raises Disconnected, so handlers run only after
        /// base.Disconnect has returned.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            if (Disconnected != null) Disconnected(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Stamps StatusLastUpdated after raising the event, even when nothing is subscribed, and
        /// that stamp is what holds off the polling loop. If a handler throws, the stamp is
        /// skipped.
        /// </summary>
        protected void FireMemoryChanged(EventArgs e)
        {
            if (memoryChanged != null)
            {
                memoryChanged(this, e);
            }

            StatusLastUpdated = DateTime.Now;
        }


        protected void FireBatteryChanged(EventArgs e)
        {
            if (batteryChanged != null)
            {
                batteryChanged(this, e);
            }

            StatusLastUpdated = DateTime.Now;
        }

        protected void FireMeasStatusChanged(EventArgs e)
        {
            if (measStatus != null)
            {
                measStatus(this, e);
            }

            StatusLastUpdated = DateTime.Now;
        }

        /// <summary>
        /// ForceEventUpdateThreads calls this when the status has gone stale. Unless an override
        /// leads to one of the Fire methods, the stamp stays old and the loop calls it again on its
        /// next 100 ms pass.
        /// </summary>
        public abstract void ForceStatusUpdate();
    }
}
