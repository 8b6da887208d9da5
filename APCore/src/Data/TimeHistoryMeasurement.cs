using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;

using SquidData = LanleLia.Squid.Data;

namespace LanleLia.Data
{
    /// <summary>
    /// Represents a Time History Measurement.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "")]
    public class TimeHistoryMeasurement : SquidData.Measurement
    {
        /// <summary>
        /// Exactly one of values and data is expected to be filled; the other is derived from it
        /// when read.
        /// </summary>
        private string name, units;
        private DateTime start, end;
        private IList<float> values;
        private byte[] data;
        private float sampleRate;

        /// <summary>
        /// The parameterless constructor is used by the other constructors and by serialisation; it
        /// sets only the type name.
        /// </summary>
        private TimeHistoryMeasurement() { TypeName = "TimeHistory";}
        /// <summary>
        /// Initializes a new time history SPL measurement.
        /// </summary>
        public TimeHistoryMeasurement(string name, string units, DateTime start, DateTime end, IList<float> values, float sampleRate) : this()
        {
            if (name == null) throw new ArgumentNullException("name");
            if (!(name != "")) throw new ArgumentException("Precondition failed: name != \"\"");
            if (units == null) throw new ArgumentNullException("units");
            if (!(units != "")) throw new ArgumentException("Precondition failed: units != \"\"");
            if (values == null) throw new ArgumentNullException("values");

            this.name = name;
            this.units = units;
            this.start = start;
            this.end = end;
            this.values = values;
            this.sampleRate = sampleRate;
        }
        /// <summary>
        /// Initializes a new time history SPL measurement.
        /// </summary>
        public TimeHistoryMeasurement(string name, string units, DateTime start, DateTime end, byte[] data, float sampleRate)
            : this()
        {
            if (name == null) throw new ArgumentNullException("name");
            if (!(name != "")) throw new ArgumentException("Precondition failed: name != \"\"");
            if (units == null) throw new ArgumentNullException("units");
            if (!(units != "")) throw new ArgumentException("Precondition failed: units != \"\"");
            if (data == null) throw new ArgumentNullException("data");

            this.name = name;
            this.units = units;
            this.start = start;
            this.end = end;
            this.data = data;
            this.sampleRate = sampleRate;
        }
        /// <summary>
        /// Initializes a new time history SPL measurement.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="units"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="sampleRate"></param>
        public TimeHistoryMeasurement(string name, string units, DateTime start, DateTime end, float sampleRate)
            : this()
        {
            // This overload leaves both values and data null, so one of SetData or SetValues must
            // be called before Values or Data is read.
            if (name == null) throw new ArgumentNullException("name");
            if (!(name != "")) throw new ArgumentException("Precondition failed: name != \"\"");
            if (units == null) throw new ArgumentNullException("units");
            if (!(units != "")) throw new ArgumentException("Precondition failed: units != \"\"");

            this.name = name;
            this.units = units;
            this.start = start;
            this.end = end;
            this.sampleRate = sampleRate;
        }


        /// <summary>
        /// Gets the measurement name.
        /// </summary>
        [DataMember]
        public string Name { get { return name; } private set { name = value; } }
        /// <summary>
        /// Gets the measurement units.
        /// </summary>
        [DataMember]
        public string Units { get { return units; } private set { units = value; } }
        /// <summary>
        /// Gets the measurement values. If only the byte data was provided, the values are calculated from it.
        /// </summary>
        [DataMember]
        public IList<float> Values
        {
            get
            {
                if (values != null)
                {
                    return values; //provided in constructor
                }

                List<float> temp = new List<float>();
                // Two bytes per sample; an odd final byte would make ToUInt16 throw.
                for (int i = 0; i < data.Length; i += 2)
                {
                    /* value is a ushort, where 0 = -50.00, 5000 = 0.00, 25000 = 200.00
                     */
                    float value = BitConverter.ToUInt16(data, i) / 100f;
                    value -= 50;
                    value = (float)System.Math.Round(value, 2); //otherwise get obsolete rounding errors

                    temp.Add(value); //z-scale is -50.00 to 200.00, and algorithm said to add 50 to get positive value
                }
                // A new list is decoded on every read, so callers wanting repeated access should
                // keep the result.
                return temp; //cannot keep as no setter
            }
            private set { values = value; }
        }
        /// <summary>
        /// Gets the byte array of data. If values alone are provided the data is serialized from them.
        /// </summary>
        public byte[] Data
        {
            get
            {
                // Data is not serialised as a DataMember; it is rebuilt from Values when needed.
                if (this.data != null)
                {
                    return this.data; //provided in constructor
                }

                using (MemoryStream mstream = new MemoryStream())
                using (BinaryWriter reader = new BinaryWriter(mstream))
                {
                    for (int i = 0; i < this.values.Count; i++)
                    {
                        float value = this.values[i];
                        // NaN is stored as 0, so it reads back as -50.00 rather than NaN.
                        if (float.IsNaN(value)) //set to 0 before serialisation to make sure NaN not inserted.
                        {
                            value = 0;
                        }
                        value += 50;
                        // Example: 23.50 becomes (23.50 + 50) * 100 = 7350; the cast truncates,
                        // and values outside -50 to 605.35 do not fit a ushort.
                        ushort serializeValue = (ushort)(value * 100);

                        reader.Write(serializeValue);
                    }

                    return mstream.ToArray();
                }
            }
            private set { }
        }
        /// <summary>
        /// Gets the starting time.
        /// </summary>
        [DataMember]
        public DateTime StartTime { get { return start; } private set { start = value; } }
        /// <summary>
        /// Gets the ending time.
        /// </summary>
        [DataMember]
        public DateTime EndTime { get { return end; } private set { end = value; } }
        /// <summary>
        /// Gets the sample rate.
        /// </summary>
        [DataMember]
        public float SampleRate { get { return sampleRate; } private set { sampleRate = value; } }

        /// <summary>
        /// Sets the byte array data. The measurement lazy loads Values from this when Values is called, but only if values do not already exist.
        /// </summary>
        public void SetData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            // Data and values are set at most once, so the two representations can never disagree.
            if (this.data != null || this.values != null)
            {
                throw new InvalidOperationException("Data or Values already set.");
            }

            this.data = data;
        }
        /// <summary>
        /// Sets the calculated values. The measurement lazy loads Data from this when Data is called, but only if data does not already exist.
        /// </summary>
        public void SetValues(IList<float> values)
        {
            if (values == null) throw new ArgumentNullException("values");
            if (this.data != null || this.values != null)
            {
                throw new InvalidOperationException("Data or Values already set.");
            }

            this.values = values;
        }
    }
}
