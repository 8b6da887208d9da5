using System.Runtime.Serialization;
using System.Diagnostics.Contracts;
using System;

namespace LanleLia.Data
{
    /// <summary>
    /// Represents a Name-Value pair.
    /// </summary>
    [Serializable]
    [DataContract(Namespace="")]
    public class BasicValue
    {
        #region Fields

        private string name;
        private object value;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="BasicValue"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public BasicValue(string name, object value)
        {
            // Name must be non-null and non-empty, and value non-null. GetHashCode calls methods
            // on both fields without null checks.
            Contract.Requires(name != null);
            Contract.Requires(name != "");
            Contract.Requires(value != null);

            this.name = name;
            this.value = value;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember]
        public string Name
        {
            get { return name; }
            private set { name = value; }
        }
        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        [DataMember]
        public object Value
        {
            get { return this.value; }
            private set { this.value = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                int hash = 17;
                // Hashes the same two fields that Equals compares, so equal pairs get equal
                // hashes.
                hash = hash * 23 + name.GetHashCode();
                hash = hash * 23 + value.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Performs equality tests between another BasicValue
        /// </summary>
        /// <param name="value">The other BasicValue.</param>
        /// <returns></returns>
        public bool Equals(BasicValue value)
        {
            if (value == null)
            {
                return false;
            }
            // Casting to object forces a reference comparison instead of the overloaded ==
            // operator.
            if ((object)this == (object)value)
            {
                return true;
            }
            // Values are compared with their own Equals, so a boxed int 1 and a boxed long 1 are
            // not equal.
            return (object.Equals(this.name, value.name)) && (object.Equals(this.value, value.value));
        }

        /// <summary>
        /// Performs equality tests between the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // The cast also accepts subclasses of BasicValue. Null or any other type gives false.
            BasicValue bv = obj as BasicValue;

            if (bv == null)
            {
                return false;
            }

            return Equals(bv);
        }

        /// <summary>
        /// Overloads the == operator
        /// </summary>
        /// <param name="bv1">The BasicValue 1.</param>
        /// <param name="bv2">The BasicValue 2.</param>
        /// <returns></returns>
        public static bool operator ==(BasicValue bv1, BasicValue bv2)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(bv1, bv2))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)bv1 == null) || ((object)bv2 == null))
            {
                return false;
            }

            // Both operands are non-null at this point.
            return bv1.Equals(bv2);
        }

        /// <summary>
        /// Overloads the != operator.
        /// </summary>
        /// <param name="bv1">The BasicValue 1.</param>
        /// <param name="bv2">The BasicValue 2.</param>
        /// <returns></returns>
        public static bool operator !=(BasicValue bv1, BasicValue bv2)
        {
            return !(bv1 == bv2);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);
            // Value is never null, so the result is the name, ": " and Value.ToString(), for
            // example "Speed: 5".
            string str = Name + ": " + Value;

            return str;
        }

        #endregion
    }
}
