/*
 * Holds the catalogue data of one hearing protector, including its attenuation for each octave
 * band (the APV values), and works out the levels a wearer would be exposed to. Protection wraps
 * the ten APV values in a DefenderResult. GetResult combines a measured DefenderResult band by
 * band with that row and the shared A-weighting row, then clamps negative results to zero. The
 * text fields start as empty strings, while the APV values, the assumed level and the favourite
 * flag start at zero or false.
 */
using System;
using System.Linq;
using LanleLia.Squid.Languages;

namespace LanleLia.Goldfish.Data
{
    /// <summary>
    /// Represent a type of hearing protector.
    /// </summary>
    public class HearingDefender
    {
        private string manufacturer;
        private string name;
        private string type;
        private string approval;
        private string notes;
        private float apv31, apv63, apv125, apv250, apv500, apv1000, apv2000, apv4000, apv8000, apv16000;
        /// <summary>
        /// Stores the assumed level (in dB) of the noise exposure when using this protector.
        /// </summary>
        private float assumedLevel;
        /// <summary>
        /// Indicates that the user has marked this protector as a favourite.
        /// </summary>
        private bool favourite;

        public HearingDefender()
        {
            manufacturer = "";
            name = "";
            type = "";
            approval = "";
            notes = "";
        }

        public string Manufacturer { get { return manufacturer; } set { manufacturer = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Type { get { return type; } set { type = value; } }
        public string Approval { get { return approval; } set { approval = value; } }
        public string Notes { get { return notes; } set { notes = value; } }
        public float Apv31 { get { return apv31; } set { apv31 = value; } }
        public float Apv63 { get { return apv63; } set { apv63 = value; } }
        public float Apv125 { get { return apv125; } set { apv125 = value; } }
        public float Apv250 { get { return apv250; } set { apv250 = value; } }
        public float Apv500 { get { return apv500; } set { apv500 = value; } }
        public float Apv1000 { get { return apv1000; } set { apv1000 = value; } }
        public float Apv2000 { get { return apv2000; } set { apv2000 = value; } }
        public float Apv4000 { get { return apv4000; } set { apv4000 = value; } }
        public float Apv8000 { get { return apv8000; } set { apv8000 = value; } }
        public float Apv16000 { get { return apv16000; } set { apv16000 = value; } }
        public float AssumedLevel { get { return assumedLevel; } set { assumedLevel = value; } }
        public bool Favourite { get { return favourite; } set { favourite = value; } }

        /// <summary>
        /// A new row is built on every read, so changing the returned object does not change this
        /// protector's APV values.
        /// </summary>
        public DefenderResult Protection
        {
            get { return new DefenderResult(Language.APV, Apv31, Apv63, Apv125, Apv250, Apv500, Apv1000, Apv2000, Apv4000, Apv8000, Apv16000); }
        }

        /// <summary>
        /// Works out the resultant levels when wearing the hearing protector.
        /// </summary>
        /// <param name="measured">Octave-band levels of the noise being protected from.</param>
        public DefenderResult GetResult(DefenderResult measured)
        {
            DefenderResult apv = this.Protection;
            // Bands are combined in matching order: measured f31 with weighting f31 and APV f31,
            // and so on up to f16.
            DefenderResult aWeighting = GoldfishCore.A_WEIGHTING;
            // A band set to 999 in the measured values is kept as 999, so
            // Disp shows it as "--".
            DefenderResult result = new DefenderResult(Language.Resultant,
                Band(measured.f31, aWeighting.f31, apv.f31), Band(measured.f63, aWeighting.f63, apv.f63),
                Band(measured.f125, aWeighting.f125, apv.f125), Band(measured.f250, aWeighting.f250, apv.f250),
                Band(measured.f500, aWeighting.f500, apv.f500), Band(measured.f1, aWeighting.f1, apv.f1),
                Band(measured.f2, aWeighting.f2, apv.f2), Band(measured.f4, aWeighting.f4, apv.f4), Band(measured.f8, aWeighting.f8, apv.f8),
                Band(measured.f16, aWeighting.f16, apv.f16));
            // A protector whose attenuation is larger than the weighted level would give a
            // negative level, so such bands are floored at 0. The 999 marker is positive and
            // passes through unchanged.
            if (result.f31 < 0)
                result.f31 = 0;
            if (result.f63 < 0)
                result.f63 = 0;
            if (result.f125 < 0)
                result.f125 = 0;
            if (result.f250 < 0)
                result.f250 = 0;
            if (result.f500 < 0)
                result.f500 = 0;
            if (result.f1 < 0)
                result.f1 = 0;
            if (result.f2 < 0)
                result.f2 = 0;
            if (result.f4 < 0)
                result.f4 = 0;
            if (result.f8 < 0)
                result.f8 = 0;
            if (result.f16 < 0)
                result.f16 = 0;
            return result;
        }

        private static float Band(float measured, float aWeighting, float apv)
        {
            // Each band is measured plus weighting minus attenuation. For example, a measured 90
            // with a weighting of −3.2 and an APV of 20 gives 66.8.
            return measured == 999 ? 999 : measured + aWeighting - apv;
        }
    }
}
