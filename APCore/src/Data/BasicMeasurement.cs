using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;
using LanleLia.Squid.Data;

namespace LanleLia.Data
{
    /// <summary>
    /// A Basic measurement can contain any number of BasicValues.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "")]
    public class BasicMeasurement : Measurement
    {
        private const int DEFAULT_CAPACITY = 10;
        private List<BasicValue> basicValues;
        private List<AcousticValue> acousticValues;

        /// <summary>
        /// Construct an empty basic measure.
        /// </summary>
        public BasicMeasurement()
        {
            // Both lists are created here and never replaced, so the getters never return null.
            basicValues = new List<BasicValue>(DEFAULT_CAPACITY);
            acousticValues = new List<AcousticValue>(DEFAULT_CAPACITY);
        }

        /// <summary>
        /// A list of all basic values this measurement contains.
        /// </summary>
        [DataMember]
        public IList<BasicValue> BasicValues
        {
            get
            {
                return basicValues;
            }
            // The setter body is empty, so a deserialized list is dropped; the getter returns the
            // list made in the constructor.
            private set
            {
                // Make DataMember settable (privately).
            }
        }

        /// <summary>
        /// A list of all acoustic values this measurement contains.
        /// </summary>
        [DataMember]
        public IList<AcousticValue> AcousticValues
        {
            get
            {
                return acousticValues;
            }
            private set
            {
                // Make DataMember settable (privately).
            }
        }

        /// <summary>
        /// Add a basic value to the measurement.
        /// </summary>
        /// <param name="value">The basic value to add.</param>
        /// <exception cref="System.ArgumentNullException" >
        /// If the basic value is null.
        /// </exception>
        /// <exception cref="System.ArgumentException" >
        /// If a basic value with the same Name already exists.
        /// </exception>
        public void Add(BasicValue value) 
        {
            if (value == null) throw new ArgumentNullException("value");
            // Names are unique within the basic list, while the acoustic list is checked apart, so
            // one name may be in both.
            if (basicValues.Find(bv => bv.Name == value.Name) != (BasicValue)null) 
            {
                throw new ArgumentException("Value already exists: " + value.Name);
            }
            basicValues.Add(value);
        }

        /// <summary>
        /// Add an acoustic value to the measurement.
        /// </summary>
        /// <param name="value">The acoustic value to add.</param>
        /// <exception cref="System.ArgumentNullException" >
        /// If the acoustic value is null.
        /// </exception>
        /// <exception cref="System.ArgumentException" >
        /// If a acoustic value with the same Name already exists.
        /// </exception>
        public void Add(AcousticValue value) 
        {
            if (value == null) throw new ArgumentNullException("value");
            // Only the acoustic list is checked, so a basic value with this name does not block
            // it.
            if (acousticValues.Find(av => av.Name == value.Name) != (AcousticValue)null) 
            {
                throw new ArgumentException("Value already exists: " + value.Name);
            }
            acousticValues.Add(value);
        }

        /// <summary>
        /// Add a list of basicvalues to the measurement.
        /// </summary>
        /// <param name="list">The list of basicvalues to add.</param>
        /// <exception cref="System.ArgumentNullException" >
        /// If the list is null.
        /// </exception>
        /// <exception cref="System.ArgumentException" >
        /// If the list contains items that are null, 
        /// or has items that already exist in this measurement.
        /// </exception>
        public void AddRange(IList<BasicValue> list)
        {
            if (list == null) throw new ArgumentNullException("list");
            // Every item is checked before anything is added, so a failing list leaves the
            // measurement unchanged. Duplicates within the list itself are not checked against
            // each other.
            foreach (BasicValue bv in list)
            {
                if (bv == (BasicValue)null)
                {
                    throw new ArgumentException("List contains null items");
                }
                if (basicValues.Find(value => value.Name == bv.Name) != (BasicValue)null)
                {
                    throw new ArgumentException("List contains items that already exist.");
                }
            }
            basicValues.AddRange(list);
        }

        /// <summary>
        /// Add a list of acoustic values to the measurement.
        /// </summary>
        /// <param name="list">The list of acoustic values to add.</param>
        /// <exception cref="System.ArgumentNullException" >
        /// If the list is null.
        /// </exception>
        /// <exception cref="System.ArgumentException" >
        /// If the list contains items that are null, 
        /// or has items that already exist in this measurement.
        /// </exception>
        public void AddRange(IList<AcousticValue> list)
        {
            if (list == null) throw new ArgumentNullException("list");
            // Checks every item before adding any, so a failure adds nothing. Duplicates inside
            // the list itself are not caught.
            foreach (AcousticValue av in list)
            {
                if (av == (AcousticValue)null)
                {
                    throw new ArgumentException("List contains null items");
                }
                if (acousticValues.Find(value => value.Name == av.Name) != (AcousticValue)null)
                {
                    throw new ArgumentException("List contains items that already exist.");
                }
            }
            acousticValues.AddRange(list);
        }

        /// <summary>
        /// Get the value (either basic or acoustic) that has the specified name, if it exist.
        /// </summary>
        /// <typeparam name="T">Either basic or acoustic.</typeparam>
        /// <param name="name">The name to look for.</param>
        /// <returns>The value identified by the name, or the default value if it doesn't exist</returns>
        /// <exception cref="ArgumentNullException">If the name is null</exception>
        /// <exception cref="ArgumentException">If the name is the empty string</exception>
        public T Get<T>(string name) 
        {
            if (name == null) throw new ArgumentNullException("name");
            if (!(name != "")) throw new ArgumentException("Precondition failed: name != \"\"");
            // T must be exactly BasicValue or AcousticValue; any other type, even a base type,
            // gets default(T) without a search.
            if (typeof(T) == typeof(BasicValue)) 
            {
                return (T)(object)basicValues.Find(bv => bv.Name == name);
            }
            else if (typeof(T) == typeof(AcousticValue)) 
            {
                return (T)(object)acousticValues.Find(av => av.Name == name);
            }
            else 
            {
                return default(T);
            }
        }

        /// <summary>
        /// Get the value (either basic or acoustic) that has the specified name.
        /// </summary>
        /// <param name="name">The name to look for.</param>
        /// <returns>The value identified by the name, or null if it doesn't exist</returns>
        /// <exception cref="ArgumentNullException">If the name is null</exception>
        /// <exception cref="ArgumentException">If the name is the empty string</exception>
        public object Get(string name)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (!(name != "")) throw new ArgumentException("Precondition failed: name != \"\"");
            // A basic value wins when both lists hold the same name.
            BasicValue basic = basicValues.Find(bv => bv.Name == name);
            if (basic != null)
            {
                return basic;
            }
            else
            {
                AcousticValue acoustic = acousticValues.Find(bv => bv.Name == name);
                if (acoustic != null)
                {
                    return acoustic;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Check if a value exists.
        /// </summary>
        /// <param name="name">The name of the value to look for.</param>
        /// <returns>
        /// true, if a basic or acoustic value with the specified name exists;
        /// false, otherwise.
        /// </returns>
        /// <exception cref="ArgumentNullException">If the name is null.</exception>
        /// <exception cref="ArgumentException">If the name is the empty string.</exception>
        public bool Has(string name) 
        {
            if (name == null) throw new ArgumentNullException("name");
            if (!(name != "")) throw new ArgumentException("Precondition failed: name != \"\"");
            if (basicValues.Exists(bv => bv.Name == name))
            {
                return true;
            }
            else if (acousticValues.Exists(bv => bv.Name == name))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Remove a value (basic or acoustic) that has the specified name. If there are none, nothing 
        /// happens.
        /// </summary>
        /// <param name="name">The name of the value to remove.</param>
        /// <exception cref="ArgumentNullException">If the name is null.</exception>
        /// <exception cref="ArgumentException">If the name is the empty string.</exception>
        public void Remove(string name)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (!(name != "")) throw new ArgumentException("Precondition failed: name != \"\"");
            // Removes from both lists, so one name present in each goes from both.
            basicValues.RemoveAll(bv => bv.Name == name);
            acousticValues.RemoveAll(av => av.Name == name);
        }
    }
}
