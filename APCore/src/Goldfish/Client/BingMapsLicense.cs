/*
 * Holds a licence's email and cloud id and converts it to a Base64 string of its binary
 * serialization and back. Decode installs a binder that accepts only this class's full type name,
 * so data naming any other type fails with a SerializationException.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace LanleLia.Goldfish.Client
{
    [Serializable]
    public class BingMapsLicense
    {
        private string email;
        private int cloudId;
        public string Email
        {
            get { return email; }
            set { email = value; }
        }
        public int CloudId
        {
            get { return cloudId; }
            set { cloudId = value; }
        }

        public BingMapsLicense()
        {
        }

        public bool IsCloud
        {
            get
            {
                // A cloud id of zero means no cloud licence; any other value, negative ones
                // included, counts as cloud.
                return cloudId != 0;
            }
        }
        public string Encode()
        {
            MemoryStream mem = new MemoryStream();
            BinaryFormatter b = new BinaryFormatter();
            b.Serialize(mem, this);
            mem.Close();
            mem.Dispose();
            // ToArray still returns the buffer after the stream is closed, so the Base64 text
            // holds every serialized byte.
            return Convert.ToBase64String(mem.ToArray());
        }

        public static BingMapsLicense Decode(string data)
        {
            // Text that is not valid Base64 throws FormatException here, before any deserializing.
            MemoryStream mem = new MemoryStream(Convert.FromBase64String(data));
            BinaryFormatter b = new BinaryFormatter();
            b.Binder = new LicenseBinder();
            BingMapsLicense result = (BingMapsLicense)b.Deserialize(mem);
            mem.Close();
            mem.Dispose();            
            return result;
        }

        private sealed class LicenseBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(BingMapsLicense).FullName)
                {
                    return typeof(BingMapsLicense);
                }
                throw new SerializationException("Unexpected type in licence data: " + typeName);
            }
        }
    }
}
