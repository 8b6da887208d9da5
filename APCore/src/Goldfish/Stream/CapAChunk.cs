using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// The instrument's licensed features ("capa", key "cap"), signed by hash. Only the
    /// licensing side may change the flags: a change needs a new signature (see Security).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CapAChunk
    {
        public CapBasicModes basic;
        public CapOctaveModes octave;
        public CapAdvancedModes advanced;
        public CapSpecialInstruments specialInstruments;
        public uint auditStoreStartDate;
        public uint auditStoreEndDate;
        public ulong hash;

        /// <summary>
        /// Start of the audit store period.
        /// </summary>
        public DateTime AuditStoreStartDate
        {
            get { return GFWaveStream.Epoch.AddSeconds(auditStoreStartDate); }
            set { auditStoreStartDate = GFWaveStream.ToSeconds(value); }
        }

        /// <summary>
        /// End of the audit store period.
        /// </summary>
        public DateTime AuditStoreEndDate
        {
            get { return GFWaveStream.Epoch.AddSeconds(auditStoreEndDate); }
            set { auditStoreEndDate = GFWaveStream.ToSeconds(value); }
        }

        /// <summary>
        /// The bytes the signature covers: the whole chunk as stored, less the trailing hash.
        /// </summary>
        public static byte[] GetBytes(CapAChunk chunk)
        {
            byte[] all = GFWaveStream.StructToBytes(chunk);
            byte[] signed = new byte[all.Length - sizeof(ulong)];
            Array.Copy(all, signed, signed.Length);
            return signed;
        }
    }
}
