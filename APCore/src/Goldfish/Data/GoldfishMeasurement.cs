using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanleLia.Data;
using LanleLia.Extra;
using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Database;
using LanleLia.Squid.Resources;

namespace LanleLia.Goldfish.Data
{
    /// <summary>
    /// A measurement stored in the main database (table Measurement, its values in
    /// MeasurementValue). The summary (name, times, instrument, organisation) is read when the
    /// measurement is listed; the values (Detail) only when LoadDetails or Group.LoadDetails runs.
    /// GroupedMeasurement overrides the virtual members to forward them to the measurement it wraps.
    /// </summary>
    public class GoldfishMeasurement : MeasurementBase, INotifyPropertyChanged
    {
        #region Band names and weightings
        /// <summary>
        /// The lowest three third-octave bands (6.3, 8 and 10 Hz) are not shown.
        /// </summary>
        public const bool HIDE_LOWEST_THIRDOCTAVES = true;

        public static readonly double[] A_WEIGHTING = OctaveHelper.A_WEIGHTING;
        public static readonly double[] C_WEIGHTING = OctaveHelper.C_WEIGHTING;
        public static readonly double[] A_WEIGHTING_THIRD = OctaveHelper.A_WEIGHTING_THIRD;
        public static readonly double[] C_WEIGHTING_THIRD = OctaveHelper.C_WEIGHTING_THIRD;

        private static readonly double[] NR_A = new double[] { 55.4, 35.5, 22.0, 12.0, 4.8, 0.0, -3.5, -6.1, -8.0 };
        private static readonly double[] NR_B = new double[] { 0.681, 0.790, 0.870, 0.930, 0.974, 1.000, 1.015, 1.025, 1.030 };

        /// <summary>
        /// Noise rating curves: row i is NR(85 - i), so rows run from NR85 down to NR15 in 1 dB
        /// steps; columns are the octave bands 31.5 Hz to 8 kHz. Level = a + b·NR per band.
        /// </summary>
        public static readonly double[,] NR_CURVE = MakeNRCurves();

        /// <summary>
        /// Noise criterion curves: row i is NC(70 - 5i), NC70 down to NC15; columns are the octave
        /// bands 63 Hz to 8 kHz.
        /// </summary>
        public static readonly double[,] NC_CURVE = new double[,] {
            { 83, 79, 75, 72, 71, 70, 69, 68 }, { 80, 75, 71, 68, 66, 64, 63, 62 }, { 77, 71, 67, 63, 61, 59, 58, 57 },
            { 74, 67, 62, 58, 56, 54, 53, 52 }, { 71, 64, 58, 54, 51, 49, 48, 47 }, { 67, 60, 54, 49, 46, 44, 43, 42 },
            { 64, 56, 50, 45, 41, 39, 38, 37 }, { 60, 52, 45, 40, 36, 34, 33, 32 }, { 57, 48, 41, 35, 31, 29, 28, 27 },
            { 54, 44, 37, 31, 27, 24, 22, 21 }, { 51, 40, 33, 26, 22, 19, 17, 16 }, { 47, 36, 29, 22, 17, 14, 12, 11 } };

        private static double[,] MakeNRCurves()
        {
            double[,] curves = new double[71, NR_A.Length];
            for (int i = 0; i < 71; i++)
            {
                for (int band = 0; band < NR_A.Length; band++)
                {
                    curves[i, band] = Math.Round(NR_A[band] + NR_B[band] * (85 - i), 1);
                }
            }
            return curves;
        }

        public static string[] GetOctaveBands_Storage()
        {
            return OctaveHelper.GetOctaveBands_Storage();
        }

        public static string[] GetOctaveBands_Display()
        {
            return OctaveHelper.GetOctaveBands_Display();
        }

        public static string[] GetThirdOctaveBands_Display()
        {
            return OctaveHelper.GetThirdOctaveBands_Display();
        }

        /// <summary>
        /// Stored third-octave names spell kilohertz "KHz", like the octave ones.
        /// </summary>
        public static string[] GetThirdOctaveBands_Storage()
        {
            string[] bands = OctaveHelper.GetThirdOctaveBands_Display();
            for (int i = 0; i < bands.Length; i++)
            {
                bands[i] = bands[i].Replace("kHz", "KHz");
            }
            return bands;
        }

        public static string[] GetOctaveBandsNoHz_Display()
        {
            return StripHz(OctaveHelper.GetOctaveBands_Display());
        }

        public static string[] GetThirdOctaveBandsNoHz_Display()
        {
            return StripHz(OctaveHelper.GetThirdOctaveBands_Display());
        }

        private static string[] StripHz(string[] bands)
        {
            for (int i = 0; i < bands.Length; i++)
            {
                bands[i] = bands[i].Replace("Hz", "");
            }
            return bands;
        }

        public static string GetBandName_Storage(int band)
        {
            return GetOctaveBands_Storage()[band];
        }

        public static string GetBandNameThird_Storage(int band)
        {
            return GetThirdOctaveBands_Storage()[band];
        }

        public static int GetBandNumber_Storage(string name)
        {
            return OctaveHelper.GetBandNumber_Display(name);
        }

        public static int GetBandNumberThird_Storage(string name)
        {
            return OctaveHelper.GetBandNumberThird_Display(name);
        }

        public static int GetBandNumber_Display(string name)
        {
            return OctaveHelper.GetBandNumber_Display(name);
        }

        /// <summary>
        /// The noise rating of octave levels (index 0 = 31.5 Hz): the highest NR any band reaches,
        /// (level - a) / b, rounded up to a whole curve. bwLow is the band that sets it.
        /// </summary>
        public static double FindNR(out double bwLow, float[] octaveLevels)
        {
            double rating = double.NegativeInfinity;
            bwLow = -1;
            for (int band = 0; band < NR_A.Length && band < octaveLevels.Length; band++)
            {
                double r = (octaveLevels[band] - NR_A[band]) / NR_B[band];
                if (!double.IsNaN(r) && r > rating)
                {
                    rating = r;
                    bwLow = band;
                }
            }
            return Math.Ceiling(rating);
        }

        /// <summary>
        /// The noise criterion of octave levels (index 0 = 31.5 Hz, which NC does not use): the
        /// lowest NC curve that no band exceeds, interpolated between curves. bwLow is the band
        /// that sets it. Levels beyond NC70 or below NC15 are extrapolated from the nearest two.
        /// </summary>
        public static double FindNC(out double bwLow, float[] octaveLevels)
        {
            double rating = double.NegativeInfinity;
            bwLow = -1;
            int curves = NC_CURVE.GetLength(0);
            for (int band = 0; band < NC_CURVE.GetLength(1) && band + 1 < octaveLevels.Length; band++)
            {
                float level = octaveLevels[band + 1];
                if (float.IsNaN(level))
                {
                    continue;
                }
                // Curves are stored from NC70 (row 0) down to NC15 (last row).
                int row = curves - 1;
                while (row > 1 && level > NC_CURVE[row - 1, band])
                {
                    row--;
                }
                double low = NC_CURVE[row, band], high = NC_CURVE[row - 1, band];
                double r = (70 - 5 * row) + 5 * (level - low) / (high - low);
                if (r > rating)
                {
                    rating = r;
                    bwLow = band + 1;
                }
            }
            return Math.Round(rating, 1);
        }

        /// <summary>
        /// The daily personal exposure level of a level held for the given seconds, normalised to
        /// the integrator's criterion time with its exchange rate.
        /// </summary>
        public static double Calc_Lepd(float level, int seconds, Integrator integrator)
        {
            return CalcHelper.GetLexFromLeq(level, seconds, integrator);
        }
        #endregion

        private int id;
        private string name;
        private string oldName;
        private string notes;
        private GoldfishMeasurementType type;
        private DateTime startTime;
        private DateTime endTime;
        private string instrument;
        private string instrument2;
        private Person person;
        private Place place;
        private Project project;
        private Group group;
        private List<Group> groups = new List<Group>();
        private bool favourite;
        private bool hasVoiceTag;
        private bool lowBattery;
        private bool overload;
        private byte[] picture;
        private byte[] preview;
        private int calibrationBefore;
        private int calibrationAfter;
        private DateTime lastFactoryCalibration;
        private int sequenceNum;
        private string parameterData;
        private float latitude = float.NaN;
        private float longitude = float.NaN;
        private string defenderString;
        private HearingDefender selectedDefender;
        private Dictionary<string, AcousticValue> detail = new Dictionary<string, AcousticValue>();
        private bool detailLoaded;
        private AcousticValue[] lns = new AcousticValue[0];
        private int snippletCount;
        private double maxTabWidth = 200;
        private bool show2DecimalPlaces;
        private Integrator integrator = Integrator.ISO_LAEQ;
        private Integrator customIntegrator1;
        private Integrator customIntegrator2;
        private List<Marker> thAudioMarkers;

        public GoldfishMeasurement()
        {
            name = "";
            notes = "";
        }

        #region Summary
        public virtual int Id { get { return id; } set { id = value; } }

        public virtual string Name
        {
            get { return name; }
            set { name = value; InvokePropertyChanged("Name"); }
        }

        /// <summary>
        /// The name the measurement had when it was last stored; a rename compares against it.
        /// </summary>
        public virtual string OldName { get { return oldName; } set { oldName = value; } }

        public virtual string Notes { get { return notes; } set { notes = value; InvokePropertyChanged("Notes"); } }

        public virtual GoldfishMeasurementType Type { get { return type; } set { type = value; } }

        public override DateTime StartTime { get { return startTime; } set { startTime = value; } }

        public override DateTime EndTime { get { return endTime; } set { endTime = value; } }

        public DateTime Time { get { return StartTime; } }

        /// <summary>
        /// The start, as the recycle bin's Date column shows it.
        /// </summary>
        public DateTime Date { get { return StartTime; } }

        public TimeSpan TimeOfDay { get { return StartTime.TimeOfDay; } }

        public TimeSpan Duration { get { return EndTime - StartTime; } }

        /// <summary>
        /// Serial number of the instrument that made the measurement.
        /// </summary>
        public virtual string Instrument { get { return instrument; } set { instrument = value; } }

        /// <summary>
        /// Serial number of a second instrument (a dose badge read through a reader), or null.
        /// </summary>
        public virtual string Instrument2 { get { return instrument2; } set { instrument2 = value; } }

        public virtual Person Person { get { return person; } set { person = value; InvokePropertyChanged("Person"); } }

        public virtual Place Place { get { return place; } set { place = value; InvokePropertyChanged("Place"); } }

        public virtual Project Project { get { return project; } set { project = value; InvokePropertyChanged("Project"); } }

        /// <summary>
        /// The group the measurement is shown under, or null outside a group.
        /// </summary>
        public virtual Group Group { get { return group; } set { group = value; } }

        /// <summary>
        /// Every group the measurement is linked to.
        /// </summary>
        public virtual List<Group> Groups { get { return groups; } }

        public virtual bool Favourite { get { return favourite; } set { favourite = value; InvokePropertyChanged("Favourite"); } }

        public virtual bool HasVoiceTag { get { return hasVoiceTag; } set { hasVoiceTag = value; } }

        public bool LowBattery { get { return lowBattery || (ParameterData != null && ParameterData.Contains("LowBattery")); } set { lowBattery = value; } }

        public virtual bool Overload { get { return overload; } }

        public virtual double MaxTabWidth { get { return maxTabWidth; } set { maxTabWidth = value; InvokePropertyChanged("MaxTabWidth"); } }

        public virtual bool Show2DecimalPlaces { get { return show2DecimalPlaces; } set { show2DecimalPlaces = value; } }

        public virtual int CalibrationBefore { get { return calibrationBefore; } }

        public virtual int CalibrationAfter { get { return calibrationAfter; } }

        public virtual DateTime LastFactoryCalibration { get { return lastFactoryCalibration; } }

        public virtual int SequenceNum { get { return sequenceNum; } }

        public virtual string ParameterData { get { return parameterData; } }

        public virtual int SnippletCount { get { return snippletCount; } }

        internal virtual void SetSnippletCount(int count)
        {
            snippletCount = count;
        }

        /// <summary>
        /// The tree icon: octave, dose badge or plain measurement.
        /// </summary>
        public string ImagePath
        {
            get
            {
                if ((Type & GoldfishMeasurementType.Octave) == GoldfishMeasurementType.Octave || Type == GoldfishMeasurementType.THIRD_OCTAVE)
                {
                    return ImageManager.GetPath("octaves");
                }
                if (Type == GoldfishMeasurementType.DoseBadge)
                {
                    return ImageManager.GetPath("dosebadge");
                }
                return ImageManager.GetPath("measure");
            }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The search results' tree header: the name, as the tree shows a measurement elsewhere.
        /// </summary>
        public string Description { get { return ToString(); } }

        /// <summary>
        /// The same stored measurement: same id, instrument and start time.
        /// </summary>
        public bool ExactEquals(GoldfishMeasurement other)
        {
            return other != null && Id == other.Id && Instrument == other.Instrument && StartTime == other.StartTime;
        }

        public override bool Equals(object obj)
        {
            return obj is GoldfishMeasurement && Id == ((GoldfishMeasurement)obj).Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public string GetInstrumentWithType(Dictionary<string, GoldfishInstrument> instruments)
        {
            return WithType(Instrument, instruments);
        }

        public string GetInstrument2WithType(Dictionary<string, GoldfishInstrument> instruments)
        {
            return WithType(Instrument2, instruments);
        }

        /// <summary>
        /// "CR:171A 012345" when the serial is a known instrument, else the serial alone.
        /// </summary>
        private static string WithType(string serial, Dictionary<string, GoldfishInstrument> instruments)
        {
            GoldfishInstrument known;
            if (serial != null && instruments != null && instruments.TryGetValue(serial, out known) && !string.IsNullOrEmpty(known.type))
            {
                return known.type + " " + serial;
            }
            return serial;
        }
        #endregion

        #region Values
        public virtual Dictionary<string, AcousticValue> Detail { get { return detail; } }

        public virtual bool IsDetailLoaded { get { return detailLoaded; } }

        /// <summary>
        /// The statistical levels (Ln1, Ln2, ...) in number order, found by GetLns.
        /// </summary>
        internal virtual AcousticValue[] Lns { get { return lns; } }

        /// <summary>
        /// The named value, or null when the measurement has none of that name.
        /// </summary>
        public AcousticValue GetValue(string name)
        {
            AcousticValue value;
            if (name != null && Detail.TryGetValue(name, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// The named level as a number; NaN when the measurement has none of that name.
        /// </summary>
        public double this[string name] { get { return ValueHelper.ToSingle(GetValue(name)); } }

        public float LAeq { get { return ValueHelper.ToSingle(GetValue("LAeq")); } }

        public float LCeq { get { return ValueHelper.ToSingle(GetValue("LCeq")); } }

        public float LZeq { get { return ValueHelper.ToSingle(GetValue("LZeq")); } }

        public float LAFMax { get { return ValueHelper.ToSingle(GetValue("LAFMax")); } }

        public float LCPeak { get { return ValueHelper.ToSingle(GetValue("LCPeak")); } }

        public virtual Integrator CustomIntegrator1 { get { return customIntegrator1; } set { customIntegrator1 = value; } }

        public virtual Integrator CustomIntegrator2 { get { return customIntegrator2; } set { customIntegrator2 = value; } }

        /// <summary>
        /// The predefined integrators, then the measurement's own (Leq2/Leq3) where stored.
        /// </summary>
        public override IList<Integrator> Integrators
        {
            get
            {
                List<Integrator> list = new List<Integrator>(Integrator.PREDEFINED_INTEGRATORS);
                if (CustomIntegrator1 != null)
                {
                    list.Add(CustomIntegrator1);
                }
                if (CustomIntegrator2 != null)
                {
                    list.Add(CustomIntegrator2);
                }
                return list;
            }
        }

        public override Integrator Integrator { get { return integrator; } set { integrator = value; } }

        /// <summary>
        /// Loads the summary columns, the values and the audio count of this measurement, unless
        /// they are loaded already. The connection is closed and disposed.
        /// </summary>
        public virtual void LoadDetails(DBConnection connection)
        {
            new Group().LoadDetails(connection, new GoldfishMeasurement[] { this });
        }

        /// <summary>
        /// Reads the columns ID, LastFactoryCal, CalibrationBefore, CalibrationAfter, Picture,
        /// ParameterData, Latitude, Longitude, Defender, SequenceNum of a Measurement row. Returns
        /// true when the row's ParameterData says "NoOL": the measurement's overload is then in
        /// its ParameterData and values carry no overload flag.
        /// </summary>
        internal virtual bool ReadMeasurementValues(DBReader reader)
        {
            lastFactoryCalibration = reader.GetDateTime(1);
            calibrationBefore = ToInt(reader[2]);
            calibrationAfter = ToInt(reader[3]);
            picture = reader[4] as byte[];
            parameterData = reader.GetString(5);
            latitude = ToFloat(reader[6]);
            longitude = ToFloat(reader[7]);
            defenderString = reader.GetString(8);
            sequenceNum = ToInt(reader[9]);
            detail.Clear();
            detailLoaded = true;

            string[] flags = (parameterData ?? "").Split(';');
            bool noOverload = Array.IndexOf(flags, "NoOL") >= 0;
            overload = noOverload && Array.IndexOf(flags, "Overload") >= 0;
            return noOverload;
        }

        /// <summary>
        /// Adds one stored MeasurementValue row. A name and value holding ';'-separated lists
        /// ("63Hz;125Hz", "70.1;68.4") give one value per name. Without noOverload a level above
        /// 1000 carries the overload flag: 1085.3 is 85.3 overloaded. Leq2 and Leq3 bring the
        /// measurement's own integrators in their parameter data.
        /// </summary>
        internal virtual void ReadDetailValue(bool noOverload, string name, string value, string units, string parameterData)
        {
            if (name == null)
            {
                return;
            }
            string[] names = name.Split(';');
            string[] values = names.Length > 1 && value != null ? value.Split(';') : new string[] { value };
            for (int i = 0; i < names.Length; i++)
            {
                string v = i < values.Length ? values[i] : null;
                float level;
                if (!noOverload && v != null && float.TryParse(v, NumberStyles.Float, Converter.INTERNAL_CULTURE, out level) && level > 1000)
                {
                    overload = true;
                    v = (level % 1000).ToString(Converter.INTERNAL_CULTURE);
                }
                detail[names[i]] = parameterData == null ? new AcousticValue(names[i], v, units) : new AcousticValue(names[i], v, units, parameterData);
            }
            if (!string.IsNullOrEmpty(parameterData) && (name == "Leq2" || name == "Leq3"))
            {
                Integrator custom = Integrator.FromDBParamData(parameterData);
                if (name == "Leq2")
                {
                    CustomIntegrator1 = custom;
                }
                else
                {
                    CustomIntegrator2 = custom;
                }
            }
        }

        /// <summary>
        /// Collects the statistical levels ("Ln" followed by its number) in number order.
        /// </summary>
        internal virtual void GetLns()
        {
            SortedList<float, AcousticValue> found = new SortedList<float, AcousticValue>();
            foreach (AcousticValue value in detail.Values)
            {
                if (value.Name.StartsWith("Ln") && CalcHelper.IsLnType(value.Name))
                {
                    float index = CalcHelper.GetLnIndex(value.Name);
                    if (!found.ContainsKey(index))
                    {
                        found.Add(index, value);
                    }
                }
            }
            lns = new List<AcousticValue>(found.Values).ToArray();
        }
        #endregion

        #region Pictures, voice tag, defender
        public virtual byte[] Picture { get { return picture; } set { picture = value; } }

        public virtual void LoadPicture(DBConnection connection)
        {
            picture = LoadBlob(connection, "SELECT Picture FROM Measurement WHERE ID = @ID");
        }

        public virtual void LoadPreview(DBConnection connection)
        {
            preview = LoadBlob(connection, "SELECT Preview FROM Measurement WHERE ID = @ID");
            InvokePropertyChanged("Preview");
        }

        /// <summary>
        /// The graph preview stored with the measurement, or null when there is none.
        /// </summary>
        public virtual ImageSource Preview { get { return MakeImage(preview, 0); } }

        public ImageSource PictureFull { get { return MakeImage(Picture, 0); } }

        private static ImageSource MakeImage(byte[] data, int width)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            if (width > 0)
            {
                image.DecodePixelWidth = width;
            }
            image.StreamSource = new MemoryStream(data);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }

        internal void SetPreview(byte[] data)
        {
            preview = data;
            InvokePropertyChanged("Preview");
        }

        /// <summary>
        /// The voice tag recorded with the measurement (table VoiceTag), or null; info is the
        /// tag's ParameterData.
        /// </summary>
        public byte[] LoadVoiceTag(DBConnection connection, out string info)
        {
            info = null;
            byte[] data = null;
            try
            {
                connection.Open();
                DBCommand command = new DBCommand("SELECT Data, ParameterData FROM VoiceTag WHERE Measurement = @Measurement");
                command.AddParameter("@Measurement", Id);
                DBReader reader = connection.ExecuteReader(command);
                if (reader.Read())
                {
                    data = reader[0] as byte[];
                    info = reader.GetString(1);
                }
                reader.Close();
                reader.Dispose();
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            return data;
        }

        private byte[] LoadBlob(DBConnection connection, string sql)
        {
            try
            {
                connection.Open();
                DBCommand command = new DBCommand(sql);
                command.AddParameter("@ID", Id);
                DBReader reader = connection.ExecuteReader(command);
                byte[] data = reader.Read() ? reader[0] as byte[] : null;
                reader.Close();
                reader.Dispose();
                return data;
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// The protector chosen for this measurement, stored as "Manufacturer;Name".
        /// </summary>
        public virtual HearingDefender SelectedDefender
        {
            get { return selectedDefender; }
            set
            {
                selectedDefender = value;
                DefenderString = value == null ? null : value.Manufacturer + ";" + value.Name;
            }
        }

        internal virtual string DefenderString { get { return defenderString; } set { defenderString = value; } }

        /// <summary>
        /// Picks the stored protector out of the list; SelectedDefender stays null when none matches.
        /// </summary>
        public void LoadDefender(List<HearingDefender> defenders)
        {
            string stored = DefenderString;
            if (string.IsNullOrEmpty(stored))
            {
                return;
            }
            foreach (HearingDefender defender in defenders)
            {
                if (defender.Manufacturer + ";" + defender.Name == stored)
                {
                    SelectedDefender = defender;
                    return;
                }
            }
        }

        public void StoreDefender(DBConnection connection)
        {
            try
            {
                connection.Open();
                DBCommand command = new DBCommand("UPDATE Measurement SET Defender = @Defender WHERE ID = @ID");
                command.AddParameter("@Defender", DefenderString);
                command.AddParameter("@ID", Id);
                connection.Execute(command);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }
        #endregion

        #region Markers
        public override List<Marker> GetTHAudioMarkers(Core core, bool forceReload)
        {
            return GetTHAudioMarkers((GoldfishCore)core, forceReload);
        }

        /// <summary>
        /// The markers stored with the measurement's time history (table THAudioMarker), loaded
        /// once unless forceReload.
        /// </summary>
        public virtual List<Marker> GetTHAudioMarkers(GoldfishCore core, bool forceReload)
        {
            if (thAudioMarkers == null || forceReload)
            {
                thAudioMarkers = core.LoadMarkers(this);
            }
            return thAudioMarkers;
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void InvokePropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        internal static int ToInt(object value)
        {
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value, Converter.INTERNAL_CULTURE);
        }

        internal static float ToFloat(object value)
        {
            return value == null || value is DBNull ? float.NaN : Convert.ToSingle(value, Converter.INTERNAL_CULTURE);
        }

        /// <summary>
        /// Fills the summary from a row of GoldfishCore's measurement query.
        /// </summary>
        internal void ReadSummary(int id, string name, string type, DateTime start, DateTime end, string instrument, string instrument2,
            string notes, bool favourite, Person person, Place place, Project project)
        {
            this.id = id;
            this.name = name ?? "";
            this.oldName = this.name;
            this.notes = notes ?? "";
            this.startTime = start;
            this.endTime = end;
            this.instrument = instrument;
            this.instrument2 = instrument2;
            this.favourite = favourite;
            this.person = person;
            this.place = place;
            this.project = project;
            if (!string.IsNullOrEmpty(type))
            {
                if (type.EndsWith("VT"))
                {
                    hasVoiceTag = true;
                    type = type.Substring(0, type.Length - 2);
                }
                GoldfishMeasurementType parsed;
                if (Enum.TryParse(type, true, out parsed))
                {
                    this.type = parsed;
                }
            }
        }
    }
}
