/*
 * Pairs an existing GoldfishMeasurement with one Group, so the same measurement can appear under
 * several groups as separate objects. Nearly every member forwards to the wrapped measurement, so
 * reads and writes through any wrapper reach the one shared measurement. Only the Group and the
 * audit result belong to the wrapper. Equality and hashing combine the measurement and the group.
 * CheckAudit compares the wrapped measurement's duration and levels with the record AuditStore
 * returns and stores the outcome that Audit reports.
 */
using System.Windows.Media;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Database;
using LanleLia.Goldfish.Instrument;
 
 
namespace LanleLia.Goldfish.Data
{
    public class GroupedMeasurement : GoldfishMeasurement
    {
        /// <summary>
        /// Held by this wrapper alone; setting it never touches the wrapped measurement or its
        /// Groups list.
        /// </summary>
        private Group group;
        /// <summary>
        /// The shared measurement that every forwarded member reads and writes; two wrappers built
        /// over the same instance see each other's edits.
        /// </summary>
        private GoldfishMeasurement measurement;
        /// <summary>
        /// Null until CheckAudit receives an audit record, then true or false; a later call that
        /// gets no record leaves the previous result in place.
        /// </summary>
        private bool? auditVerified;
 
        /// <summary>
        /// Neither argument is checked. A null meas makes every forwarded member throw, and a null
        /// group makes GetHashCode and the grouped branch of Equals throw NullReferenceException.
        /// </summary>
        public GroupedMeasurement(GoldfishMeasurement meas, Group group)
        {
            this.measurement = meas;
            this.group = group;
        }
 
        /// <summary>
        /// Overrides the base Group with the wrapper's own field. Because GetHashCode and Equals
        /// use it, changing it while the object sits in a hashed collection leaves the object filed
        /// under its old hash.
        /// </summary>
        public override Group Group
        {
            get
            {
                return this.group;
            }
            set
            {
                this.group = value;
            }
        }
 
        /// <summary>
        /// Bitwise OR of both hashes, so wrappers holding equal measurements and equal groups hash
        /// alike. Example: hashes 5 (0101) and 3 (0011) give 7 (0111).
        /// </summary>
        public override int GetHashCode()
        {
            return this.measurement.GetHashCode() | this.group.GetHashCode();
        }
 
        /// <summary>
        /// Two wrappers are equal only when both their measurements and their groups are equal. Any
        /// other object, including a bare GoldfishMeasurement or null, is handed to the wrapped
        /// measurement's own Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is GroupedMeasurement)
            {
                var mObj = obj as GroupedMeasurement;
                return this.measurement.Equals(mObj.measurement) && (this.group.Equals(mObj.group));
            }
 
            return this.measurement.Equals(obj);
        }
 
        #region forwarded members
        public override int CalibrationAfter
        {
            get { return this.measurement.CalibrationAfter; }
        }
 
        public override int CalibrationBefore
        {
            get { return this.measurement.CalibrationBefore; }
        }
 
        /// <summary>
        /// Setters forward as well, so assigning an integrator here changes it for every wrapper
        /// around the same measurement.
        /// </summary>
        public override Integrator CustomIntegrator1
        {
            get { return this.measurement.CustomIntegrator1; }
            set { this.measurement.CustomIntegrator1 = value; }
        }
 
        public override Integrator CustomIntegrator2
        {
            get { return this.measurement.CustomIntegrator2; }
            set { this.measurement.CustomIntegrator2 = value; }
        }
 
        public override System.Collections.Generic.Dictionary<string, AcousticValue> Detail
        {
            get { return this.measurement.Detail; }
        }
 
        public override bool IsDetailLoaded
        {
            get { return this.measurement.IsDetailLoaded; }
        }
 
        internal override AcousticValue[] Lns
        {
            get { return this.measurement.Lns; }
        }
 
        public override System.DateTime StartTime
        {
            get
            {
                return this.measurement.StartTime;
            }
            set
            {
                this.measurement.StartTime = value;
            }
        }
 
        public override System.DateTime EndTime
        {
            get
            {
                return this.measurement.EndTime;
            }
            set
            {
                this.measurement.EndTime = value;
            }
        }
 
        public override bool Favourite
        {
            get
            {
                return this.measurement.Favourite;
            }
            set
            {
                this.measurement.Favourite = value;
            }
        }
 
        /// <summary>
        /// This is the wrapped measurement's group list, distinct from the single Group this
        /// wrapper carries.
        /// </summary>
        public override System.Collections.Generic.List<Group> Groups
        {
            get
            {
                return this.measurement.Groups;
            }
        }
 
        public override bool HasVoiceTag
        {
            get
            {
                return this.measurement.HasVoiceTag;
            }
            set
            {
                this.measurement.HasVoiceTag = value;
            }
        }
 
        public override int Id
        {
            get
            {
                return this.measurement.Id;
            }
            set
            {
                this.measurement.Id = value;
            }
        }
 
        public override string Instrument
        {
            get
            {
                return this.measurement.Instrument;
            }
            set
            {
                this.measurement.Instrument = value;
            }
        }
 
        public override string Instrument2
        {
            get
            {
                return this.measurement.Instrument2;
            }
            set
            {
                this.measurement.Instrument2 = value;
            }
        }
 
        public override System.DateTime LastFactoryCalibration
        {
            get
            {
                return this.measurement.LastFactoryCalibration;
            }
        }
 
        public override double MaxTabWidth
        {
            get
            {
                return this.measurement.MaxTabWidth;
            }
            set
            {
                this.measurement.MaxTabWidth = value;
            }
        }
 
        public override string Name
        {
            get
            {
                return this.measurement.Name;
            }
            set
            {
                this.measurement.Name = value;
            }
        }
 
        public override string Notes
        {
            get
            {
                return this.measurement.Notes;
            }
            set
            {
                this.measurement.Notes = value;
            }
        }
 
        public override string OldName
        {
            get
            {
                return this.measurement.OldName;
            }
            set
            {
                this.measurement.OldName = value;
            }
        }
 
        public override bool Overload
        {
            get
            {
                return this.measurement.Overload;
            }
        }
 
        public override Person Person
        {
            get
            {
                return this.measurement.Person;
            }
            set
            {
                this.measurement.Person = value;
            }
        }
 
        public override Place Place
        {
            get
            {
                return this.measurement.Place;
            }
            set
            {
                this.measurement.Place = value;
            }
        }
 
        public override byte[] Picture
        {
            get
            {
                return this.measurement.Picture;
            }
            set
            {
                this.measurement.Picture = value;
            }
        }
 
        public override ImageSource Preview
        {
            get
            {
                return this.measurement.Preview;
            }
        }
 
        public override Project Project
        {
            get
            {
                return this.measurement.Project;
            }
            set
            {
                this.measurement.Project = value;
            }
        }
 
        public override bool Show2DecimalPlaces
        {
            get
            {
                return this.measurement.Show2DecimalPlaces;
            }
            set
            {
                this.measurement.Show2DecimalPlaces = value;
            }
        }
 
        public override int SnippletCount
        {
            get { return this.measurement.SnippletCount; }
        }
 
        internal override void SetSnippletCount(int count)
        {
            this.measurement.SetSnippletCount(count);
        }
 
        public override GoldfishMeasurementType Type
        {
            get
            {
                return this.measurement.Type;
            }
            set
            {
                this.measurement.Type = value;
            }
        }
 
        public override int SequenceNum
        {
            get { return this.measurement.SequenceNum; }
        }
 
        public override string ParameterData
        {
            get { return this.measurement.ParameterData; }
        }
 
        public override HearingDefender SelectedDefender
        {
            get { return this.measurement.SelectedDefender; }
            set { this.measurement.SelectedDefender = value; }
        }
 
        internal override string DefenderString
        {
            get
            {
                return this.measurement.DefenderString;
            }
            set
            {
                this.measurement.DefenderString = value;
            }
        }
 
        public override System.Collections.Generic.List<LanleLia.Data.Marker> GetTHAudioMarkers(GoldfishCore core, bool forceReload)
        {
            return this.measurement.GetTHAudioMarkers(core, forceReload);
        }
 
        /// <summary>
        /// Detail loading runs on the wrapped measurement, so IsDetailLoaded and Detail, which also
        /// forward, report its state whichever wrapper triggered the load.
        /// </summary>
        public override void LoadDetails(DBConnection connection)
        {
            this.measurement.LoadDetails(connection);
        }
 
 
        internal override bool ReadMeasurementValues(DBReader reader)
        {
            return this.measurement.ReadMeasurementValues(reader);
        }
 
        internal override void ReadDetailValue(bool noOverload, string name, string value, string units, string parameterData)
        {
            this.measurement.ReadDetailValue(noOverload, name, value, units, parameterData);
        }
 
        internal override void GetLns()
        {
            this.measurement.GetLns();
        }
 
        public override void LoadPicture(DBConnection connection)
        {
            this.measurement.LoadPicture(connection);
        }
 
        public override void LoadPreview(DBConnection connection)
        {
            this.measurement.LoadPreview(connection);
        }
 
        /// <summary>
        /// Calls the base implementation directly rather than forwarding, so notifications raised
        /// here come from the wrapper, not from the wrapped measurement.
        /// </summary>
        protected override void InvokePropertyChanged(string name)
        {
            base.InvokePropertyChanged(name);
        }
        #endregion forwarded members
 
        /// <summary>
        /// Looks up an audit record by the wrapped measurement's instrument, start time and
        /// duration. The wrapper is marked verified only if every check passes in turn: duration in
        /// whole seconds, then LAeq, LCPeak and LAFMax, then Ln3 against the record's L10 and Ln5
        /// against its L90. The first mismatch stops the chain and stores false.
        /// </summary>
        public void CheckAudit(GoldfishCore core)
        {
            var audit = AuditStore.CheckMeasurement(core,this.measurement.Instrument,this.measurement.StartTime,measurement.Duration);
            // With no record, auditVerified keeps whatever it held, which is null if no record was
            // ever found.
            if (audit != null)
            {
                // Both durations are truncated toward zero before comparing. 3600.9 s and 3600.2 s
                // both become 3600 and match, while 3599.9 s becomes 3599 and fails.
                if (((int)this.measurement.Duration.TotalSeconds) == ((int)audit.Value.Duration.TotalSeconds))
                {
                    // Each level is read from the measurement through ValueHelper.ToSingle and
                    // compared with AuditStore.AlmostEqual instead of exact equality.
                    if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("LAeq")), audit.Value.LAeq))
                    {
                        if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("LCPeak")), audit.Value.LCPeak))
                        {
                            if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("LAFMax")), audit.Value.LAFMax))
                            {
                                // The names differ on each side: Ln3 is checked against the
                                // record's L10, and Ln5 against its L90.
                                if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("Ln3")), audit.Value.L10))
                                {
                                    if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("Ln5")), audit.Value.L90))
                                    {
                                        // The return skips the false assignment below, which every
                                        // failed check falls through to.
                                        this.auditVerified = true;
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                this.auditVerified = false;
            }

        }

        /// <summary>
        /// Read-only view of the stored result. Null means CheckAudit has not yet found a record
        /// for this wrapper.
        /// </summary>
        public bool? Audit
        {
            get { return this.auditVerified; }
        }
    }
}
