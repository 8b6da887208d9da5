using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace LanleLia.Data.ImportExport
{
    /// <summary>
    /// Represents an MTP file.
    /// </summary>
    public class MtpInfo
    {
        public enum Format
        {
            Unknown,
            AP_MTP2,
            MtpX_Version1
        }
        
        /// <summary>
        /// Specifies what type of encryption to use when exporting.
        /// </summary>
        public enum EncryptionType
        {
            /// <summary>
            /// No encryption.
            /// </summary>
            None,
            /// <summary>
            /// Encrypt with a password.
            /// </summary>
            Password,
            /// <summary>
            /// Encrypt with a public key.
            /// </summary>
            PublicKey
        }
        /// <summary>
        /// Represents a filter to apply when exporting an object.
        /// </summary>
        public class Filter
        {
            /// <summary>
            /// Each list holds names of object properties that get the matching treatment on
            /// export.
            /// </summary>
            public IList<string> Ignore { get; set; }
            public IList<string> Binary { get; set; }
            public IList<string> Boolean { get; set; }
            public IList<string> Time { get; set; }

            /// <summary>
            /// Shared instance; its lists are mutable, so adding to them affects every user of
            /// NONE.
            /// </summary>
            public static readonly Filter NONE = new Filter();

            /// <summary>
            /// Creates a new filter. All properties are set to empty lists.
            /// </summary>
            public Filter()
            {
                this.Ignore = new List<string>();
                this.Binary = new List<string>();
                this.Boolean = new List<string>();
                this.Time = new List<string>();
            }
        }

        /// <summary>
        /// Represents an instrument.
        /// </summary>
        public class Instrument
        {
            /// <summary>
            /// Object serial.
            /// </summary>
            public string Serial { get; set; }
            /// <summary>
            /// Instrument type.
            /// </summary>
            public string Type { get; set; }
        }
        /// <summary>
        /// Represents a group.
        /// </summary>
        public class Group
        {
            /// <summary>
            /// Original row id.
            /// </summary>
            public int Id { get; set; }
            /// <summary>
            /// Group name.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Group notes.
            /// </summary>
            public string Notes { get; set; }
            /// <summary>
            /// List of measurement ids.
            /// </summary>
            public IList<int> Measurements { get; set; }
        }
        /// <summary>
        /// Represents other organisation data.
        /// </summary>
        public class OrganisationObject
        {
            /// <summary>
            /// Represents the type name as specified in this.
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// Original row id for this object.
            /// </summary>
            public int Id { get; set; }
            /// <summary>
            /// Notes. Null if not applicable.
            /// </summary>
            public string Notes { get; set; }
            /// <summary>
            /// Picture. Null if not applicable.
            /// </summary>
            public byte[] Picture { get; set; }
            /// <summary>
            /// Other fields. Null if not applicable.
            /// </summary>
            public IList<Tuple<string, string>> Fields { get; set; }
        }
    }
}
