using System;

namespace LanleLia.Goldfish.Extra
{
    /// <summary>
    /// Stand-in for the signing of an instrument's capability block (CapAChunk.hash), which is
    /// what unlocks the instrument's licensed features. That is a licence check kept in force:
    /// this build holds no signing algorithm, and every request to sign is refused with an
    /// InvalidOperationException. Reading, changing and writing settings that need no new
    /// signature does not come here.
    /// </summary>
    public class Security
    {
        private const string Refusal =
            "Signing an instrument's capability block is a licensing function that this build does not include; " +
            "the settings were not re-signed.";

        /// <summary>
        /// The instrument-specific part of the key (its CPU id).
        /// </summary>
        public string KeyPart1 { get; set; }

        /// <summary>
        /// Refuses: the capability block cannot be encrypted for signing in this build.
        /// </summary>
        public byte[] Encrypt(byte[] data)
        {
            throw new InvalidOperationException(Refusal);
        }

        /// <summary>
        /// Refuses: the capability signature cannot be made in this build.
        /// </summary>
        public static ulong LFSRHash64(byte[] data)
        {
            throw new InvalidOperationException(Refusal);
        }
    }
}
