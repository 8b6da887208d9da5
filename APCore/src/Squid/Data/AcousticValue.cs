/*
 * Holds one named measurement (a name, a value of any type and its units, plus optional parameter
 * data and a positive group id) and converts it to XML through DataContractSerializer or to JSON
 * through Json.NET. The constructors reject null name, value and units, and the CreateMultiple
 * factories build one instance for each name/value pair. Equality, hashing and the == and !=
 * operators all compare only name, value and units, so two instances that differ only in parameter
 * data or group id count as equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace LanleLia.Squid.Data
{
    [Serializable]
    [DataContract(Namespace = "")]
    public class AcousticValue
    {
        /// <summary>
        /// The constructor sets name, value and units; the Name, Value and ParameterData setters
        /// can change them afterwards.
        /// </summary>
        private string name;
        private object value;
        private string units;
        private string parameterData;
        /// <summary>
        /// Stays 0 when a constructor without a group id is used, because the constructors that
        /// take a group id reject 0 and negative numbers.
        /// </summary>
        private int groupId;

        public AcousticValue(string name, object value, string units)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (value == null) throw new ArgumentNullException("value");
            if (units == null) throw new ArgumentNullException("units");

            this.name = name;
            this.value = value;
            this.units = units;
        }

        public AcousticValue(string name, object value, string units, string parameterData)
            : this(name, value, units)
        {
            if (parameterData == null) throw new ArgumentNullException("parameterData");
            // Parameter data given explicitly must be non-empty, so an empty string throws here
            // rather than being stored.
            if (!(parameterData != "")) throw new ArgumentException("Precondition failed: parameterData != \"\"");

            this.parameterData = parameterData;
        }

        public AcousticValue(string name, object value, string units, int groupId)
            : this(name, value, units)
        {
            if (!(groupId > 0)) throw new ArgumentException("Precondition failed: groupId > 0");

            this.groupId = groupId;
        }

        public AcousticValue(string name, object value, string units, string parameterData, int groupId)
            : this(name, value, units)
        {
            if (parameterData == null) throw new ArgumentNullException("parameterData");
            if (!(parameterData != "")) throw new ArgumentException("Precondition failed: parameterData != \"\"");
            if (!(groupId > 0)) throw new ArgumentException("Precondition failed: groupId > 0");

            this.parameterData = parameterData;
            this.groupId = groupId;
        }

        /// <summary>
        /// Pairs names and values by index and stops at the shorter list, so 3 names with 2 values
        /// give 2 items. A null units or a groupId of 0 or less throws from the constructor on the
        /// first pair.
        /// </summary>
        public static IList<AcousticValue> CreateMultiple(IList<string> names, IList values, string units, int groupId)
        {
            if (names == null) throw new ArgumentNullException("names");
            if (values == null) throw new ArgumentNullException("values");

            var result = new List<AcousticValue>(names.Count);
            for (int i = 0; i < names.Count && i < values.Count; i++)
            {
                result.Add(new AcousticValue(names[i], values[i], units, groupId));
            }

            return result;
        }

        /// <summary>
        /// Works the same as the overload above, but each item must also get non-null, non-empty
        /// paramData, or the constructor throws.
        /// </summary>
        public static IList<AcousticValue> CreateMultiple(IList<string> names, IList values, string units, string paramData,
                                                          int groupId)
        {
            if (names == null) throw new ArgumentNullException("names");
            if (values == null) throw new ArgumentNullException("values");

            var result = new List<AcousticValue>(names.Count);
            for (int i = 0; i < names.Count && i < values.Count; i++)
            {
                result.Add(new AcousticValue(names[i], values[i], units, paramData, groupId));
            }

            return result;
        }

        [DataMember]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        [DataMember]
        public object Value
        {
            get { return value; }
            set { this.value = value; }
        }
        [DataMember]
        public string Units
        {
            get { return units; }
            private set { }
        }
        [DataMember]
        public string ParameterData
        {
            get { return parameterData; }
            set { parameterData = value; }
        }
        [DataMember]
        public int GroupId
        {
            get { return groupId; }
            private set { }
        }

        public override int GetHashCode()
        {
            // Combines the same three fields that Equals compares, so equal instances give equal
            // hashes.
            return ((unchecked(17*23) + name.GetHashCode())*23 + value.GetHashCode())*23 + units.GetHashCode();
        }

        public bool Equals(AcousticValue value)
        {
            if (value == null)
                return false;

            if (ReferenceEquals(this, value))
            {
                return true;
            }

            // The static object.Equals handles nulls and then calls the value's own Equals, so two
            // separately boxed 3.0 values count as equal.
            return Equals(name, value.name) && Equals(this.value, value.value) && Equals(units, value.units);
        }

        public override bool Equals(object obj)
        {
            var other = obj as AcousticValue;
            if (other == null)
            {
                return false;
            }

            return Equals(other);
        }

        public static bool operator ==(AcousticValue av1, AcousticValue av2)
        {
            // Checking references first makes two null operands equal and avoids calling Equals on
            // a null instance.
            if (ReferenceEquals(av1, av2))
            {
                return true;
            }
            if (ReferenceEquals(av1, null) || ReferenceEquals(av2, null))
            {
                return false;
            }

            return av1.Equals(av2);
        }

        public static bool operator !=(AcousticValue av1, AcousticValue av2)
        {
            return !(av1 == av2);
        }

        public string ToXml()
        {
            var dataContractSerializer = new DataContractSerializer(typeof(AcousticValue));

            using (var stringWriter = new StringWriter())
            {
                // The XmlTextWriter has to be closed before the StringWriter is read, so that
                // buffered output reaches the string.
                var xmlTextWriter = new XmlTextWriter(stringWriter);
                dataContractSerializer.WriteObject(xmlTextWriter, this);
                xmlTextWriter.Close();

                return stringWriter.ToString();
            }
        }

        public void ToXml(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (!(stream.CanWrite)) throw new ArgumentException("Precondition failed: stream.CanWrite");

            var dataContractSerializer = new DataContractSerializer(typeof(AcousticValue));
            // Writes straight to the caller's stream and leaves it open and positioned after the
            // written XML.
            dataContractSerializer.WriteObject(stream, this);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public void ToJson(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (!(stream.CanWrite)) throw new ArgumentException("Precondition failed: stream.CanWrite");

            // Encoding.UTF8.GetBytes adds no byte-order mark, so the stream gets only the JSON
            // text's bytes.
            var bytes = Encoding.UTF8.GetBytes(ToJson());
            stream.Write(bytes, 0, bytes.Length);
        }

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);
            // String concatenation turns null parts into empty text, so the result is never null.
            // For example, name "Depth", value 12.5 and units "m" give "Depth: 12.5 m".
            var res = Name + ": " + Value + " " + Units;
            return res;
        }
    }
}
