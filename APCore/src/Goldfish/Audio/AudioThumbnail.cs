/*
 * Holds an integer array as a binary-serializable thumbnail, with a nested binder that resolves
 * every serialized type to AudioThumbnail.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

using LanleLia.Extra;

using NAudio.Wave;
using System.Xml.Serialization;

namespace LanleLia.Goldfish.Audio
{
    [Serializable]
    public class AudioThumbnail
    {
        public int[] value;
        public AudioThumbnail() {
        }

        public class DeserializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Both arguments are ignored, so whatever assembly or type name the stream
                // carries, it deserializes as this class.
                return typeof(AudioThumbnail);
            }
        }
    }

}
