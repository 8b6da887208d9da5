/*
 * Gives the program one static entry point for its translated user-interface text. Each string
 * property passes its own fixed key to a single lazily created ResourceManager and returns what
 * that manager finds for the culture held in the shared static field. The manager is built on
 * first use from the base name "LanleLia.Squid.Languages.Language" in the assembly holding this
 * class, and later lookups reuse it. Setting Culture changes the language of every later lookup on
 * any thread. Leaving Culture null lets each lookup follow the calling thread's current UI
 * culture. Nothing is cached per key, so each read fetches the string again.
 */
namespace LanleLia.Squid.Languages
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// A strongly typed class over Language.resx for looking up the program's localised strings.
    /// </summary>
    public class Language
    {
        /// <summary>
        /// Holds the one ResourceManager that all properties share. It stays null until the
        /// ResourceManager getter first runs, and no code here resets it afterwards. The base name
        /// and assembly chosen at that moment therefore apply for the rest of the process.
        /// </summary>
        private static ResourceManager resourceMan;
        /// <summary>
        /// Passed as the culture argument to every GetString call. Null is a valid value:
        /// ResourceManager then resolves text against CultureInfo.CurrentUICulture of the calling
        /// thread, at the moment of the call. Because the field is static, one value governs all
        /// threads at once.
        /// </summary>
        private static CultureInfo resourceCulture;

        /// <summary>
        /// Only code inside this assembly can create an instance. Every member is static, so an
        /// instance gives access to nothing extra, and all use goes through the type name, for
        /// example Language.Cancel.
        /// </summary>
        internal Language()
        {
        }

        /// <summary>
        /// The cached ResourceManager instance used by this class.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            // Creates the manager on the first read. There is no lock, so two threads reading at
            // once can each see null and each build a manager. The field then keeps whichever
            // assignment runs last; both instances use the same base name and assembly, so they
            // give the same lookups.
            get
            {
                // ReferenceEquals compares the reference itself with null, so the test does not
                // depend on any equality operator the type might define.
                if (ReferenceEquals(resourceMan, null))
                {
                    // The base name must equal the manifest name of the embedded neutral
                    // resources: namespace plus file name, without the .resources extension. If it
                    // does not match, this constructor still succeeds, but the first GetString
                    // throws MissingManifestResourceException. Resources for other cultures are
                    // looked for in satellite assemblies that belong to this same assembly.
                    resourceMan = new ResourceManager("LanleLia.Squid.Languages.Language", typeof(Language).Assembly);
                }
                // Later reads skip creation and return the stored manager. The manager keeps the
                // resource sets it has loaded, so repeated lookups do not reload resources from
                // the assembly each time.
                return resourceMan;
            }
        }

        /// <summary>
        /// The culture of the strings looked up; null means the current UI culture.
        /// </summary>
        public static CultureInfo Culture
        {
            // Returns the stored override exactly as it was set, including null. When the override
            // is null, this does not report the culture that lookups actually use; that is the
            // thread's current UI culture.
            get { return resourceCulture; }
            // An assignment takes effect on the next property read anywhere in the process. Text
            // already read and shown keeps the old language until it is read again. Assigning null
            // goes back to following each thread's CurrentUICulture. The value is not checked: a
            // culture with no matching satellite falls back through its parent cultures to the
            // neutral resources.
            set { resourceCulture = value; }
        }

        /// <summary>
        /// Every string property below has this shape: one GetString call with a key literal and
        /// the shared culture, with no caching, formatting or null handling of its own. The key
        /// literal decides what is found, not the property name. Lookups are case-sensitive while
        /// ResourceManager.IgnoreCase stays at its default of false, so the literal must match the
        /// resource entry's name exactly.
        /// </summary>
        public static string ACOutSettings
        {
            // GetString returns null when no entry with this key exists in the requested culture,
            // its parent cultures or the neutral resources. Callers therefore get null, not an
            // exception, for an unknown key.
            get { return ResourceManager.GetString("ACOutSettings", resourceCulture); }
        }

        /// <summary>
        /// Fallback works key by key. If the satellite for the chosen culture lacks this one entry,
        /// only this string comes from a parent or the neutral resources, while other keys stay
        /// translated. One screen can therefore show text in two languages.
        /// </summary>
        public static string APV
        {
            get { return ResourceManager.GetString("APV", resourceCulture); }
        }

        /// <summary>
        /// Properties are listed in ordinal order of their key text: uppercase letters sort before
        /// the underscore, and the underscore sorts before lowercase letters. That is why About
        /// follows APV, and why _10Minutes, _11Octave, _13Octave and dB close the list.
        /// </summary>
        public static string About
        {
            get { return ResourceManager.GetString("About", resourceCulture); }
        }

        /// <summary>
        /// If an entry with this key exists but holds a value that is not a string, GetString
        /// throws InvalidOperationException instead of returning null. The property does not catch
        /// it, so the exception reaches whoever read the text.
        /// </summary>
        public static string AboutAndSupportInformation
        {
            get { return ResourceManager.GetString("AboutAndSupportInformation", resourceCulture); }
        }

        /// <summary>
        /// The returned text is passed on unchanged. Any trimming, joining or formatting is done by
        /// the caller, not here.
        /// </summary>
        public static string Add
        {
            get { return ResourceManager.GetString("Add", resourceCulture); }
        }

        /// <summary>
        /// The digit and the letters dB in this name are just part of the identifier and key. The
        /// property computes nothing from them and takes no arguments.
        /// </summary>
        public static string Add4dBToAssumedLevel
        {
            get { return ResourceManager.GetString("Add4dBToAssumedLevel", resourceCulture); }
        }

        /// <summary>
        /// AddMarker and RemoveMarker are two independent lookups. A translation can supply one and
        /// not the other, and each then falls back on its own.
        /// </summary>
        public static string AddMarker
        {
            get { return ResourceManager.GetString("AddMarker", resourceCulture); }
        }

        public static string AddNewLevelAnnotation
        {
            get { return ResourceManager.GetString("AddNewLevelAnnotation", resourceCulture); }
        }

        public static string AddReport
        {
            get { return ResourceManager.GetString("AddReport", resourceCulture); }
        }

        /// <summary>
        /// The text is whatever the entry holds. This class neither knows nor checks whether a
        /// caller shows it as a label, a hint or a message.
        /// </summary>
        public static string AdditionalNotesHere
        {
            get { return ResourceManager.GetString("AdditionalNotesHere", resourceCulture); }
        }

        public static string AdjustMarkerTime
        {
            get { return ResourceManager.GetString("AdjustMarkerTime", resourceCulture); }
        }

        public static string AdvancedMode
        {
            get { return ResourceManager.GetString("AdvancedMode", resourceCulture); }
        }

        public static string AircraftType
        {
            get { return ResourceManager.GetString("AircraftType", resourceCulture); }
        }

        public static string All
        {
            get { return ResourceManager.GetString("All", resourceCulture); }
        }

        /// <summary>
        /// Reached by the same path as SelectedDefenderReport; only the key differs. Each of the
        /// two is resolved on its own against the culture in force when it is read.
        /// </summary>
        public static string AllDefendersReport
        {
            get { return ResourceManager.GetString("AllDefendersReport", resourceCulture); }
        }

        public static string AllSettingsHaveDefaults
        {
            get { return ResourceManager.GetString("AllSettingsHaveDefaults", resourceCulture); }
        }

        public static string AnalyzerPlus
        {
            get { return ResourceManager.GetString("AnalyzerPlus", resourceCulture); }
        }

        public static string Annotations
        {
            get { return ResourceManager.GetString("Annotations", resourceCulture); }
        }

        public static string Approval
        {
            get { return ResourceManager.GetString("Approval", resourceCulture); }
        }

        public static string Approximately
        {
            get { return ResourceManager.GetString("Approximately", resourceCulture); }
        }

        public static string AssumedLevel
        {
            get { return ResourceManager.GetString("AssumedLevel", resourceCulture); }
        }

        public static string AttachSelectedPicture
        {
            get { return ResourceManager.GetString("AttachSelectedPicture", resourceCulture); }
        }

        public static string Audio
        {
            get { return ResourceManager.GetString("Audio", resourceCulture); }
        }

        public static string AudioNote
        {
            get { return ResourceManager.GetString("AudioNote", resourceCulture); }
        }

        /// <summary>
        /// AuditVerified and AuditVerifyFailed are unrelated lookups. A caller showing a result
        /// picks one of the keys by outcome, and this class keeps no state about which one was
        /// shown.
        /// </summary>
        public static string AuditVerified
        {
            get { return ResourceManager.GetString("AuditVerified", resourceCulture); }
        }

        public static string AuditVerifyFailed
        {
            get { return ResourceManager.GetString("AuditVerifyFailed", resourceCulture); }
        }

        public static string Auto
        {
            get { return ResourceManager.GetString("Auto", resourceCulture); }
        }

        /// <summary>
        /// Reading BackErase and then BackEraseTime can straddle a change of Culture made by
        /// another thread, because each read uses the static field's value at its own moment. The
        /// two texts could then come from different languages.
        /// </summary>
        public static string BackErase
        {
            get { return ResourceManager.GetString("BackErase", resourceCulture); }
        }

        public static string BackEraseTime
        {
            get { return ResourceManager.GetString("BackEraseTime", resourceCulture); }
        }

        public static string Backup
        {
            get { return ResourceManager.GetString("Backup", resourceCulture); }
        }

        public static string Band
        {
            get { return ResourceManager.GetString("Band", resourceCulture); }
        }

        public static string Broadband
        {
            get { return ResourceManager.GetString("Broadband", resourceCulture); }
        }

        public static string BrowseForPicture
        {
            get { return ResourceManager.GetString("BrowseForPicture", resourceCulture); }
        }

        public static string Building
        {
            get { return ResourceManager.GetString("Building", resourceCulture); }
        }

        public static string Calculate
        {
            get { return ResourceManager.GetString("Calculate", resourceCulture); }
        }

        public static string CalculatedLevel
        {
            get { return ResourceManager.GetString("CalculatedLevel", resourceCulture); }
        }

        public static string Calculator
        {
            get { return ResourceManager.GetString("Calculator", resourceCulture); }
        }

        /// <summary>
        /// Calibration, Calibrations, CalibrationAfter, CalibrationBefore and
        /// CalibrationInformation are five separate keys. Singular and plural forms are stored as
        /// distinct entries; no code here derives one from the other.
        /// </summary>
        public static string Calibration
        {
            get { return ResourceManager.GetString("Calibration", resourceCulture); }
        }

        public static string CalibrationAfter
        {
            get { return ResourceManager.GetString("CalibrationAfter", resourceCulture); }
        }

        public static string CalibrationBefore
        {
            get { return ResourceManager.GetString("CalibrationBefore", resourceCulture); }
        }

        public static string CalibrationInformation
        {
            get { return ResourceManager.GetString("CalibrationInformation", resourceCulture); }
        }

        public static string Calibrations
        {
            get { return ResourceManager.GetString("Calibrations", resourceCulture); }
        }

        /// <summary>
        /// Cancel and Cancelling are separate entries. No word form is built from another by string
        /// operations in this class.
        /// </summary>
        public static string Cancel
        {
            get { return ResourceManager.GetString("Cancel", resourceCulture); }
        }

        public static string Cancelling
        {
            get { return ResourceManager.GetString("Cancelling", resourceCulture); }
        }

        public static string CannotLoadInstrumentSettings
        {
            get { return ResourceManager.GetString("CannotLoadInstrumentSettings", resourceCulture); }
        }

        public static string Centre
        {
            get { return ResourceManager.GetString("Centre", resourceCulture); }
        }

        public static string ChangeAfterRestart
        {
            get { return ResourceManager.GetString("ChangeAfterRestart", resourceCulture); }
        }

        public static string ChangePicture
        {
            get { return ResourceManager.GetString("ChangePicture", resourceCulture); }
        }

        public static string CheckForUpdates
        {
            get { return ResourceManager.GetString("CheckForUpdates", resourceCulture); }
        }

        public static string CheckingForDuplicates
        {
            get { return ResourceManager.GetString("CheckingForDuplicates", resourceCulture); }
        }

        public static string CheckingInstrumentConfiguration
        {
            get { return ResourceManager.GetString("CheckingInstrumentConfiguration", resourceCulture); }
        }

        public static string ChooseAReport
        {
            get { return ResourceManager.GetString("ChooseAReport", resourceCulture); }
        }

        /// <summary>
        /// The Lower and Upper variants differ by one word in the key. Swapping the two literals
        /// would swap the texts with no compile error, because keys are plain strings that are only
        /// checked when the lookup runs.
        /// </summary>
        public static string ChooseLowerColourLevel
        {
            get { return ResourceManager.GetString("ChooseLowerColourLevel", resourceCulture); }
        }

        public static string ChooseUpperColourLevel
        {
            get { return ResourceManager.GetString("ChooseUpperColourLevel", resourceCulture); }
        }

        public static string Clear
        {
            get { return ResourceManager.GetString("Clear", resourceCulture); }
        }

        /// <summary>
        /// ClearMemory, ClearMemoryPrompt, ClearingMemory and MemoryCleared are four independent
        /// lookups. A caller that steps through them, for example prompt, progress, then result,
        /// must read each key at its own step.
        /// </summary>
        public static string ClearMemory
        {
            get { return ResourceManager.GetString("ClearMemory", resourceCulture); }
        }

        public static string ClearMemoryPrompt
        {
            get { return ResourceManager.GetString("ClearMemoryPrompt", resourceCulture); }
        }

        public static string ClearingMemory
        {
            get { return ResourceManager.GetString("ClearingMemory", resourceCulture); }
        }

        public static string ClickToEnlarge
        {
            get { return ResourceManager.GetString("ClickToEnlarge", resourceCulture); }
        }

        public static string ClockBack
        {
            get { return ResourceManager.GetString("ClockBack", resourceCulture); }
        }

        public static string ClockForward
        {
            get { return ResourceManager.GetString("ClockForward", resourceCulture); }
        }

        public static string Close
        {
            get { return ResourceManager.GetString("Close", resourceCulture); }
        }

        public static string CommandError
        {
            get { return ResourceManager.GetString("CommandError", resourceCulture); }
        }

        public static string Complete
        {
            get { return ResourceManager.GetString("Complete", resourceCulture); }
        }

        public static string Configure
        {
            get { return ResourceManager.GetString("Configure", resourceCulture); }
        }

        public static string ConnectFailed
        {
            get { return ResourceManager.GetString("ConnectFailed", resourceCulture); }
        }

        public static string Connecting
        {
            get { return ResourceManager.GetString("Connecting", resourceCulture); }
        }

        public static string Constants
        {
            get { return ResourceManager.GetString("Constants", resourceCulture); }
        }

        public static string Copies
        {
            get { return ResourceManager.GetString("Copies", resourceCulture); }
        }

        /// <summary>
        /// Count here is just a static string member. It returns text, not a number, and has no
        /// link to the Count properties of collections.
        /// </summary>
        public static string Count
        {
            get { return ResourceManager.GetString("Count", resourceCulture); }
        }

        public static string CreateEvent
        {
            get { return ResourceManager.GetString("CreateEvent", resourceCulture); }
        }

        public static string CreateGroupFromSelected
        {
            get { return ResourceManager.GetString("CreateGroupFromSelected", resourceCulture); }
        }

        /// <summary>
        /// CreatePerson, DeletePerson and ShowPerson share the Person stem only in their names.
        /// ResourceManager matches whole keys, so none of them can return another's text.
        /// </summary>
        public static string CreatePerson
        {
            get { return ResourceManager.GetString("CreatePerson", resourceCulture); }
        }

        public static string CreatePlace
        {
            get { return ResourceManager.GetString("CreatePlace", resourceCulture); }
        }

        public static string CreateProject
        {
            get { return ResourceManager.GetString("CreateProject", resourceCulture); }
        }

        public static string CriterionLevel
        {
            get { return ResourceManager.GetString("CriterionLevel", resourceCulture); }
        }

        /// <summary>
        /// The Abridged key is a separate entry, not produced by shortening CriterionLevel. The
        /// same holds for HourAbridged, MinuteAbridged, SecondAbridged, ThresholdAbridged and
        /// XFreqWeightingAbridged.
        /// </summary>
        public static string CriterionLevelAbridged
        {
            get { return ResourceManager.GetString("CriterionLevelAbridged", resourceCulture); }
        }

        public static string CriterionTime
        {
            get { return ResourceManager.GetString("CriterionTime", resourceCulture); }
        }

        public static string CurrentTime
        {
            get { return ResourceManager.GetString("CurrentTime", resourceCulture); }
        }

        /// <summary>
        /// Custom is a prefix of CustomIntegratorsAvailable, CustomLns, CustomTimer and Customise.
        /// Lookups match whole keys only, so Language.Custom never returns the text of any of
        /// those.
        /// </summary>
        public static string Custom
        {
            get { return ResourceManager.GetString("Custom", resourceCulture); }
        }

        public static string CustomIntegratorsAvailable
        {
            get { return ResourceManager.GetString("CustomIntegratorsAvailable", resourceCulture); }
        }

        public static string CustomLns
        {
            get { return ResourceManager.GetString("CustomLns", resourceCulture); }
        }

        public static string CustomTimer
        {
            get { return ResourceManager.GetString("CustomTimer", resourceCulture); }
        }

        public static string Customise
        {
            get { return ResourceManager.GetString("Customise", resourceCulture); }
        }

        public static string DCOutSettings
        {
            get { return ResourceManager.GetString("DCOutSettings", resourceCulture); }
        }

        public static string DENextra
        {
            get { return ResourceManager.GetString("DENextra", resourceCulture); }
        }

        public static string Daily
        {
            get { return ResourceManager.GetString("Daily", resourceCulture); }
        }

        public static string DataRate
        {
            get { return ResourceManager.GetString("DataRate", resourceCulture); }
        }

        public static string DataType
        {
            get { return ResourceManager.GetString("DataType", resourceCulture); }
        }

        public static string Date
        {
            get { return ResourceManager.GetString("Date", resourceCulture); }
        }

        /// <summary>
        /// DateAndTimeFormat and DateFormat are returned as stored text. This class does not parse
        /// them, check them or apply them to a DateTime.
        /// </summary>
        public static string DateAndTimeFormat
        {
            get { return ResourceManager.GetString("DateAndTimeFormat", resourceCulture); }
        }

        public static string DateFormat
        {
            get { return ResourceManager.GetString("DateFormat", resourceCulture); }
        }

        /// <summary>
        /// The underscores are part of both the identifier and the key. The resource entry must
        /// carry the same underscores, because the key literal is passed on unchanged; the other
        /// Date_ keys below follow the same rule.
        /// </summary>
        public static string Date_DDMMYY_Dot
        {
            get { return ResourceManager.GetString("Date_DDMMYY_Dot", resourceCulture); }
        }

        public static string Date_DDMMYY_Hyphen
        {
            get { return ResourceManager.GetString("Date_DDMMYY_Hyphen", resourceCulture); }
        }

        public static string Date_DDMMYY_Stroke
        {
            get { return ResourceManager.GetString("Date_DDMMYY_Stroke", resourceCulture); }
        }

        public static string Date_MMDDYY_Hyphen
        {
            get { return ResourceManager.GetString("Date_MMDDYY_Hyphen", resourceCulture); }
        }

        public static string Date_MMDDYY_Stroke
        {
            get { return ResourceManager.GetString("Date_MMDDYY_Stroke", resourceCulture); }
        }

        public static string Date_YYMMDD_Hyphen
        {
            get { return ResourceManager.GetString("Date_YYMMDD_Hyphen", resourceCulture); }
        }

        public static string Day
        {
            get { return ResourceManager.GetString("Day", resourceCulture); }
        }

        /// <summary>
        /// DayEveningNight, DayEveningNightTimes and the separate Day, Evening and Night keys are
        /// each fetched alone. A caller that combines them must join the pieces itself.
        /// </summary>
        public static string DayEveningNight
        {
            get { return ResourceManager.GetString("DayEveningNight", resourceCulture); }
        }

        public static string DayEveningNightTimes
        {
            get { return ResourceManager.GetString("DayEveningNightTimes", resourceCulture); }
        }

        public static string Defenders
        {
            get { return ResourceManager.GetString("Defenders", resourceCulture); }
        }

        public static string Delete
        {
            get { return ResourceManager.GetString("Delete", resourceCulture); }
        }

        /// <summary>
        /// DeleteMeasurement and DeleteMeasurements differ by one letter, as do several other keys
        /// in the Delete group. A wrong letter in a literal silently returns another entry's text
        /// rather than failing.
        /// </summary>
        public static string DeleteAllMeasurements
        {
            get { return ResourceManager.GetString("DeleteAllMeasurements", resourceCulture); }
        }

        public static string DeleteInstrument
        {
            get { return ResourceManager.GetString("DeleteInstrument", resourceCulture); }
        }

        public static string DeleteMeasurement
        {
            get { return ResourceManager.GetString("DeleteMeasurement", resourceCulture); }
        }

        public static string DeleteMeasurements
        {
            get { return ResourceManager.GetString("DeleteMeasurements", resourceCulture); }
        }

        public static string DeleteMeasurementsWarning
        {
            get { return ResourceManager.GetString("DeleteMeasurementsWarning", resourceCulture); }
        }

        public static string DeletePerson
        {
            get { return ResourceManager.GetString("DeletePerson", resourceCulture); }
        }

        public static string DeletePlace
        {
            get { return ResourceManager.GetString("DeletePlace", resourceCulture); }
        }

        public static string DeleteProject
        {
            get { return ResourceManager.GetString("DeleteProject", resourceCulture); }
        }

        public static string DeletedMeasurements
        {
            get { return ResourceManager.GetString("DeletedMeasurements", resourceCulture); }
        }

        public static string Department
        {
            get { return ResourceManager.GetString("Department", resourceCulture); }
        }

        public static string Description
        {
            get { return ResourceManager.GetString("Description", resourceCulture); }
        }

        public static string Details
        {
            get { return ResourceManager.GetString("Details", resourceCulture); }
        }

        public static string DimScreenIfIdle
        {
            get { return ResourceManager.GetString("DimScreenIfIdle", resourceCulture); }
        }

        public static string Disconnect
        {
            get { return ResourceManager.GetString("Disconnect", resourceCulture); }
        }

        public static string DisconnectOtherDuringUpdate
        {
            get { return ResourceManager.GetString("DisconnectOtherDuringUpdate", resourceCulture); }
        }

        public static string DisplayMode
        {
            get { return ResourceManager.GetString("DisplayMode", resourceCulture); }
        }

        public static string Done
        {
            get { return ResourceManager.GetString("Done", resourceCulture); }
        }

        /// <summary>
        /// Dose and Dose1 are distinct keys, and the trailing digit is simply part of the key text;
        /// no indexing happens. EstDose1, EstExposure1, TWA1, Set1, Set2 and Stop1 work the same
        /// way.
        /// </summary>
        public static string Dose
        {
            get { return ResourceManager.GetString("Dose", resourceCulture); }
        }

        public static string Dose1
        {
            get { return ResourceManager.GetString("Dose1", resourceCulture); }
        }

        public static string Download
        {
            get { return ResourceManager.GetString("Download", resourceCulture); }
        }

        public static string DownloadAborted
        {
            get { return ResourceManager.GetString("DownloadAborted", resourceCulture); }
        }

        public static string DownloadSampleData
        {
            get { return ResourceManager.GetString("DownloadSampleData", resourceCulture); }
        }

        public static string Downloading
        {
            get { return ResourceManager.GetString("Downloading", resourceCulture); }
        }

        /// <summary>
        /// If a caller uses this text as the format argument of String.Format, a null result (no
        /// entry found) makes Format throw ArgumentNullException. String concatenation, by
        /// contrast, treats null as empty.
        /// </summary>
        public static string DownloadingAudioPercent
        {
            get { return ResourceManager.GetString("DownloadingAudioPercent", resourceCulture); }
        }

        public static string DownloadingTimeHistoryPercent
        {
            get { return ResourceManager.GetString("DownloadingTimeHistoryPercent", resourceCulture); }
        }

        public static string Duration
        {
            get { return ResourceManager.GetString("Duration", resourceCulture); }
        }

        public static string Edit
        {
            get { return ResourceManager.GetString("Edit", resourceCulture); }
        }

        public static string ElapsedTime
        {
            get { return ResourceManager.GetString("ElapsedTime", resourceCulture); }
        }

        public static string EnableVoiceTag
        {
            get { return ResourceManager.GetString("EnableVoiceTag", resourceCulture); }
        }

        public static string Enabled
        {
            get { return ResourceManager.GetString("Enabled", resourceCulture); }
        }

        public static string End
        {
            get { return ResourceManager.GetString("End", resourceCulture); }
        }

        public static string EndDate
        {
            get { return ResourceManager.GetString("EndDate", resourceCulture); }
        }

        public static string EndTime
        {
            get { return ResourceManager.GetString("EndTime", resourceCulture); }
        }

        public static string EnterDescription
        {
            get { return ResourceManager.GetString("EnterDescription", resourceCulture); }
        }

        public static string EnterMarkerDescription
        {
            get { return ResourceManager.GetString("EnterMarkerDescription", resourceCulture); }
        }

        /// <summary>
        /// Inside this class, the simple name Environment binds to this property, not to
        /// System.Environment. Code added here that needs the system type must write
        /// System.Environment in full. Other code reaches the property as Language.Environment and
        /// is unaffected.
        /// </summary>
        public static string Environment
        {
            get { return ResourceManager.GetString("Environment", resourceCulture); }
        }

        public static string EnvironmentOptions
        {
            get { return ResourceManager.GetString("EnvironmentOptions", resourceCulture); }
        }

        public static string Environmental
        {
            get { return ResourceManager.GetString("Environmental", resourceCulture); }
        }

        public static string ErrorSavingSettings
        {
            get { return ResourceManager.GetString("ErrorSavingSettings", resourceCulture); }
        }

        public static string EstDose1
        {
            get { return ResourceManager.GetString("EstDose1", resourceCulture); }
        }

        public static string EstExposure1
        {
            get { return ResourceManager.GetString("EstExposure1", resourceCulture); }
        }

        public static string Evening
        {
            get { return ResourceManager.GetString("Evening", resourceCulture); }
        }

        public static string EventOptions
        {
            get { return ResourceManager.GetString("EventOptions", resourceCulture); }
        }

        /// <summary>
        /// The trailing underscore is part of the key, so the resource entry must be named with it;
        /// an entry named without the underscore would not be found. Exporting_,
        /// FetchingMeasurementList_, Importing_, Modules_ and Time_ follow the same rule.
        /// </summary>
        public static string Exceeded_
        {
            get { return ResourceManager.GetString("Exceeded_", resourceCulture); }
        }

        public static string ExchangeRate
        {
            get { return ResourceManager.GetString("ExchangeRate", resourceCulture); }
        }

        public static string Exit
        {
            get { return ResourceManager.GetString("Exit", resourceCulture); }
        }

        public static string Export
        {
            get { return ResourceManager.GetString("Export", resourceCulture); }
        }

        public static string ExportAudio
        {
            get { return ResourceManager.GetString("ExportAudio", resourceCulture); }
        }

        public static string ExportFailedMeasurementTooLong
        {
            get { return ResourceManager.GetString("ExportFailedMeasurementTooLong", resourceCulture); }
        }

        public static string ExportFilter
        {
            get { return ResourceManager.GetString("ExportFilter", resourceCulture); }
        }

        public static string ExportGraph
        {
            get { return ResourceManager.GetString("ExportGraph", resourceCulture); }
        }

        public static string ExportMeasurements
        {
            get { return ResourceManager.GetString("ExportMeasurements", resourceCulture); }
        }

        public static string ExportOptions
        {
            get { return ResourceManager.GetString("ExportOptions", resourceCulture); }
        }

        public static string ExportTable
        {
            get { return ResourceManager.GetString("ExportTable", resourceCulture); }
        }

        public static string ExportToCSV
        {
            get { return ResourceManager.GetString("ExportToCSV", resourceCulture); }
        }

        public static string Exporting_
        {
            get { return ResourceManager.GetString("Exporting_", resourceCulture); }
        }

        public static string Exposure
        {
            get { return ResourceManager.GetString("Exposure", resourceCulture); }
        }

        public static string Fast
        {
            get { return ResourceManager.GetString("Fast", resourceCulture); }
        }

        /// <summary>
        /// This key and FetchingMeasurementList_ are two separate entries. The caller chooses which
        /// one to show; nothing here switches between them.
        /// </summary>
        public static string FetchingMeasurementListPercent
        {
            get { return ResourceManager.GetString("FetchingMeasurementListPercent", resourceCulture); }
        }

        public static string FetchingMeasurementList_
        {
            get { return ResourceManager.GetString("FetchingMeasurementList_", resourceCulture); }
        }

        /// <summary>
        /// Inside this class the simple name File resolves to this property. This file has no using
        /// for System.IO, and any code added here that needs the file type must spell out
        /// System.IO.File.
        /// </summary>
        public static string File
        {
            get { return ResourceManager.GetString("File", resourceCulture); }
        }

        public static string FilterAssumedLevelAbove
        {
            get { return ResourceManager.GetString("FilterAssumedLevelAbove", resourceCulture); }
        }

        public static string FilterResults
        {
            get { return ResourceManager.GetString("FilterResults", resourceCulture); }
        }

        public static string FindPictures
        {
            get { return ResourceManager.GetString("FindPictures", resourceCulture); }
        }

        public static string Finish
        {
            get { return ResourceManager.GetString("Finish", resourceCulture); }
        }

        public static string Finished
        {
            get { return ResourceManager.GetString("Finished", resourceCulture); }
        }

        public static string FirmwareSettingsCorruptPrompt
        {
            get { return ResourceManager.GetString("FirmwareSettingsCorruptPrompt", resourceCulture); }
        }

        public static string FirmwareUpdate
        {
            get { return ResourceManager.GetString("FirmwareUpdate", resourceCulture); }
        }

        public static string FirmwareUpdateBatteryLow
        {
            get { return ResourceManager.GetString("FirmwareUpdateBatteryLow", resourceCulture); }
        }

        public static string FirmwareUpdateDownloadWarning
        {
            get { return ResourceManager.GetString("FirmwareUpdateDownloadWarning", resourceCulture); }
        }

        /// <summary>
        /// FirmwareUpdateWarning1, 2 and 3 are three separate lookups. This class neither joins
        /// them nor fixes their order, so the caller decides how they appear together.
        /// </summary>
        public static string FirmwareUpdateWarning1
        {
            get { return ResourceManager.GetString("FirmwareUpdateWarning1", resourceCulture); }
        }

        public static string FirmwareUpdateWarning2
        {
            get { return ResourceManager.GetString("FirmwareUpdateWarning2", resourceCulture); }
        }

        public static string FirmwareUpdateWarning3
        {
            get { return ResourceManager.GetString("FirmwareUpdateWarning3", resourceCulture); }
        }

        public static string FirstNames
        {
            get { return ResourceManager.GetString("FirstNames", resourceCulture); }
        }

        public static string FlightOptions
        {
            get { return ResourceManager.GetString("FlightOptions", resourceCulture); }
        }

        public static string Format
        {
            get { return ResourceManager.GetString("Format", resourceCulture); }
        }

        public static string FormatFailed
        {
            get { return ResourceManager.GetString("FormatFailed", resourceCulture); }
        }

        public static string FormatPrompt
        {
            get { return ResourceManager.GetString("FormatPrompt", resourceCulture); }
        }

        public static string FrequencyBands
        {
            get { return ResourceManager.GetString("FrequencyBands", resourceCulture); }
        }

        public static string FrequencyWeighting
        {
            get { return ResourceManager.GetString("FrequencyWeighting", resourceCulture); }
        }

        public static string Frequency_Hz
        {
            get { return ResourceManager.GetString("Frequency_Hz", resourceCulture); }
        }

        public static string General
        {
            get { return ResourceManager.GetString("General", resourceCulture); }
        }

        public static string GenerateReport
        {
            get { return ResourceManager.GetString("GenerateReport", resourceCulture); }
        }

        public static string GeneratingReport
        {
            get { return ResourceManager.GetString("GeneratingReport", resourceCulture); }
        }

        /// <summary>
        /// GigaByte and MegaByte return text only. No size arithmetic or choice of unit happens
        /// here; the caller picks the unit and formats the number.
        /// </summary>
        public static string GigaByte
        {
            get { return ResourceManager.GetString("GigaByte", resourceCulture); }
        }

        public static string GoToFrequencyBandsView
        {
            get { return ResourceManager.GetString("GoToFrequencyBandsView", resourceCulture); }
        }

        public static string GoToTimeHistoryView
        {
            get { return ResourceManager.GetString("GoToTimeHistoryView", resourceCulture); }
        }

        /// <summary>
        /// GoToFrequencyBandsView and GotoFreqView spell "To" with different casing. Because
        /// lookups are case-sensitive by default, "GotoFrequencyBandsView" would not find the first
        /// of these entries.
        /// </summary>
        public static string GotoFreqView
        {
            get { return ResourceManager.GetString("GotoFreqView", resourceCulture); }
        }

        public static string GotoTime
        {
            get { return ResourceManager.GetString("GotoTime", resourceCulture); }
        }

        /// <summary>
        /// Inside this class, Group names this string property. Code added here that needs a type
        /// called Group from another namespace must use that type's full name.
        /// </summary>
        public static string Group
        {
            get { return ResourceManager.GetString("Group", resourceCulture); }
        }

        public static string Groups
        {
            get { return ResourceManager.GetString("Groups", resourceCulture); }
        }

        public static string Hearing
        {
            get { return ResourceManager.GetString("Hearing", resourceCulture); }
        }

        public static string Height
        {
            get { return ResourceManager.GetString("Height", resourceCulture); }
        }

        public static string Help
        {
            get { return ResourceManager.GetString("Help", resourceCulture); }
        }

        public static string HighChannel
        {
            get { return ResourceManager.GetString("HighChannel", resourceCulture); }
        }

        public static string HighLevelTooltip
        {
            get { return ResourceManager.GetString("HighLevelTooltip", resourceCulture); }
        }

        public static string Highest
        {
            get { return ResourceManager.GetString("Highest", resourceCulture); }
        }

        /// <summary>
        /// Hour, HourAbridged and Hours are three lookups, and no plural rule runs here. The caller
        /// must choose between Hour and Hours from its own count, so languages with more plural
        /// forms still get only these two.
        /// </summary>
        public static string Hour
        {
            get { return ResourceManager.GetString("Hour", resourceCulture); }
        }

        public static string HourAbridged
        {
            get { return ResourceManager.GetString("HourAbridged", resourceCulture); }
        }

        public static string Hours
        {
            get { return ResourceManager.GetString("Hours", resourceCulture); }
        }

        public static string IAccept
        {
            get { return ResourceManager.GetString("IAccept", resourceCulture); }
        }

        public static string IDNumber
        {
            get { return ResourceManager.GetString("IDNumber", resourceCulture); }
        }

        public static string Import
        {
            get { return ResourceManager.GetString("Import", resourceCulture); }
        }

        public static string ImportMeasurements
        {
            get { return ResourceManager.GetString("ImportMeasurements", resourceCulture); }
        }

        public static string Importing_
        {
            get { return ResourceManager.GetString("Importing_", resourceCulture); }
        }

        public static string IncludeAudio
        {
            get { return ResourceManager.GetString("IncludeAudio", resourceCulture); }
        }

        public static string IncludePeoplePlacesProjects
        {
            get { return ResourceManager.GetString("IncludePeoplePlacesProjects", resourceCulture); }
        }

        public static string Information
        {
            get { return ResourceManager.GetString("Information", resourceCulture); }
        }

        /// <summary>
        /// Each Input_ key holds the text for one kind of check. This class performs no validation
        /// and returns the same text whatever input is being checked.
        /// </summary>
        public static string Input_NotBlank
        {
            get { return ResourceManager.GetString("Input_NotBlank", resourceCulture); }
        }

        public static string Input_UniqueIdentifier
        {
            get { return ResourceManager.GetString("Input_UniqueIdentifier", resourceCulture); }
        }

        public static string Input_ValidDate
        {
            get { return ResourceManager.GetString("Input_ValidDate", resourceCulture); }
        }

        public static string Instrument
        {
            get { return ResourceManager.GetString("Instrument", resourceCulture); }
        }

        public static string InstrumentDescriptionPrompt
        {
            get { return ResourceManager.GetString("InstrumentDescriptionPrompt", resourceCulture); }
        }

        public static string InstrumentSetupComplete
        {
            get { return ResourceManager.GetString("InstrumentSetupComplete", resourceCulture); }
        }

        public static string InstrumentUpdateFinished
        {
            get { return ResourceManager.GetString("InstrumentUpdateFinished", resourceCulture); }
        }

        public static string Instruments
        {
            get { return ResourceManager.GetString("Instruments", resourceCulture); }
        }

        public static string Integrating
        {
            get { return ResourceManager.GetString("Integrating", resourceCulture); }
        }

        public static string Interface
        {
            get { return ResourceManager.GetString("Interface", resourceCulture); }
        }

        public static string InterfaceOptions
        {
            get { return ResourceManager.GetString("InterfaceOptions", resourceCulture); }
        }

        public static string InvalidData
        {
            get { return ResourceManager.GetString("InvalidData", resourceCulture); }
        }

        public static string LCPeak
        {
            get { return ResourceManager.GetString("LCPeak", resourceCulture); }
        }

        public static string LEPd
        {
            get { return ResourceManager.GetString("LEPd", resourceCulture); }
        }

        public static string LEPw
        {
            get { return ResourceManager.GetString("LEPw", resourceCulture); }
        }

        public static string LLinPeak
        {
            get { return ResourceManager.GetString("LLinPeak", resourceCulture); }
        }

        public static string LMaxAbove
        {
            get { return ResourceManager.GetString("LMaxAbove", resourceCulture); }
        }

        public static string Label
        {
            get { return ResourceManager.GetString("Label", resourceCulture); }
        }

        public static string LanguageAndRegionalSettings
        {
            get { return ResourceManager.GetString("LanguageAndRegionalSettings", resourceCulture); }
        }

        /// <summary>
        /// C# forbids a member with the same name as its enclosing type (error CS0542), so this
        /// property cannot be called Language inside class Language. The key also carries the
        /// underscore, so the resource entry must be named "Language_".
        /// </summary>
        public static string Language_
        {
            get { return ResourceManager.GetString("Language_", resourceCulture); }
        }

        public static string Large
        {
            get { return ResourceManager.GetString("Large", resourceCulture); }
        }

        public static string LastName
        {
            get { return ResourceManager.GetString("LastName", resourceCulture); }
        }

        public static string LastRecalibration
        {
            get { return ResourceManager.GetString("LastRecalibration", resourceCulture); }
        }

        /// <summary>
        /// This key mixes underscores with capitals, while LastRecalibration uses none. Both are
        /// used exactly as written, and nothing normalises key text before the lookup.
        /// </summary>
        public static string Last_Factory_Calibration
        {
            get { return ResourceManager.GetString("Last_Factory_Calibration", resourceCulture); }
        }

        public static string LegalPeakLimit
        {
            get { return ResourceManager.GetString("LegalPeakLimit", resourceCulture); }
        }

        public static string Leq
        {
            get { return ResourceManager.GetString("Leq", resourceCulture); }
        }

        public static string LeqAbove
        {
            get { return ResourceManager.GetString("LeqAbove", resourceCulture); }
        }

        public static string LeqTMaxTime
        {
            get { return ResourceManager.GetString("LeqTMaxTime", resourceCulture); }
        }

        public static string Level
        {
            get { return ResourceManager.GetString("Level", resourceCulture); }
        }

        public static string LevelAnnotationsDescription
        {
            get { return ResourceManager.GetString("LevelAnnotationsDescription", resourceCulture); }
        }

        public static string LevelColours
        {
            get { return ResourceManager.GetString("LevelColours", resourceCulture); }
        }

        public static string Level_dB
        {
            get { return ResourceManager.GetString("Level_dB", resourceCulture); }
        }

        public static string LimitAndActionValues
        {
            get { return ResourceManager.GetString("LimitAndActionValues", resourceCulture); }
        }

        /// <summary>
        /// Ln, CustomLns and StatisticalLevels_Ln are three separate entries. Sharing letters in
        /// their names gives no fallback from one to another.
        /// </summary>
        public static string Ln
        {
            get { return ResourceManager.GetString("Ln", resourceCulture); }
        }

        public static string LoadFromFile
        {
            get { return ResourceManager.GetString("LoadFromFile", resourceCulture); }
        }

        public static string LoadFromInstrument
        {
            get { return ResourceManager.GetString("LoadFromInstrument", resourceCulture); }
        }

        /// <summary>
        /// Loading, LoadingMeasurements and LoadingSettings are read independently. A caller
        /// showing progress reads whichever key fits its current step, and each read uses the
        /// culture in force at that moment.
        /// </summary>
        public static string Loading
        {
            get { return ResourceManager.GetString("Loading", resourceCulture); }
        }

        public static string LoadingMeasurements
        {
            get { return ResourceManager.GetString("LoadingMeasurements", resourceCulture); }
        }

        public static string LoadingSettings
        {
            get { return ResourceManager.GetString("LoadingSettings", resourceCulture); }
        }

        public static string Logo
        {
            get { return ResourceManager.GetString("Logo", resourceCulture); }
        }

        public static string LowBattery
        {
            get { return ResourceManager.GetString("LowBattery", resourceCulture); }
        }

        public static string LowChannel
        {
            get { return ResourceManager.GetString("LowChannel", resourceCulture); }
        }

        public static string LowLevelTooltip
        {
            get { return ResourceManager.GetString("LowLevelTooltip", resourceCulture); }
        }

        public static string LowerExposureActionLevel
        {
            get { return ResourceManager.GetString("LowerExposureActionLevel", resourceCulture); }
        }

        public static string LowerPeakActionLevel
        {
            get { return ResourceManager.GetString("LowerPeakActionLevel", resourceCulture); }
        }

        public static string MakeTopLevel
        {
            get { return ResourceManager.GetString("MakeTopLevel", resourceCulture); }
        }

        public static string Manufacturer
        {
            get { return ResourceManager.GetString("Manufacturer", resourceCulture); }
        }

        public static string Mark
        {
            get { return ResourceManager.GetString("Mark", resourceCulture); }
        }

        public static string MarkPeriod
        {
            get { return ResourceManager.GetString("MarkPeriod", resourceCulture); }
        }

        public static string MarkerExcluded
        {
            get { return ResourceManager.GetString("MarkerExcluded", resourceCulture); }
        }

        public static string MarkerIncluded
        {
            get { return ResourceManager.GetString("MarkerIncluded", resourceCulture); }
        }

        public static string MarkerPartial
        {
            get { return ResourceManager.GetString("MarkerPartial", resourceCulture); }
        }

        public static string MarkerType
        {
            get { return ResourceManager.GetString("MarkerType", resourceCulture); }
        }

        /// <summary>
        /// The lookup uses this literal character for character. Changing its spelling here without
        /// renaming the resource entry makes the property return null; the same applies to every
        /// other key literal, such as UpdateAvailble.
        /// </summary>
        public static string MarkersDialogDesciption
        {
            get { return ResourceManager.GetString("MarkersDialogDesciption", resourceCulture); }
        }

        public static string MarkersList
        {
            get { return ResourceManager.GetString("MarkersList", resourceCulture); }
        }

        public static string Max
        {
            get { return ResourceManager.GetString("Max", resourceCulture); }
        }

        public static string Measured
        {
            get { return ResourceManager.GetString("Measured", resourceCulture); }
        }

        public static string MeasurementOptions
        {
            get { return ResourceManager.GetString("MeasurementOptions", resourceCulture); }
        }

        public static string MeasurementTimer
        {
            get { return ResourceManager.GetString("MeasurementTimer", resourceCulture); }
        }

        public static string Measurements
        {
            get { return ResourceManager.GetString("Measurements", resourceCulture); }
        }

        public static string MegaByte
        {
            get { return ResourceManager.GetString("MegaByte", resourceCulture); }
        }

        public static string MemoryCleared
        {
            get { return ResourceManager.GetString("MemoryCleared", resourceCulture); }
        }

        public static string Min
        {
            get { return ResourceManager.GetString("Min", resourceCulture); }
        }

        public static string Minute
        {
            get { return ResourceManager.GetString("Minute", resourceCulture); }
        }

        public static string MinuteAbridged
        {
            get { return ResourceManager.GetString("MinuteAbridged", resourceCulture); }
        }

        public static string Minutes
        {
            get { return ResourceManager.GetString("Minutes", resourceCulture); }
        }

        public static string Miscellaneous
        {
            get { return ResourceManager.GetString("Miscellaneous", resourceCulture); }
        }

        public static string Modules_
        {
            get { return ResourceManager.GetString("Modules_", resourceCulture); }
        }

        public static string MovingAverage
        {
            get { return ResourceManager.GetString("MovingAverage", resourceCulture); }
        }

        public static string Name
        {
            get { return ResourceManager.GetString("Name", resourceCulture); }
        }

        public static string Never
        {
            get { return ResourceManager.GetString("Never", resourceCulture); }
        }

        public static string NewInstrumentWizard
        {
            get { return ResourceManager.GetString("NewInstrumentWizard", resourceCulture); }
        }

        public static string Next
        {
            get { return ResourceManager.GetString("Next", resourceCulture); }
        }

        public static string NextSnippet
        {
            get { return ResourceManager.GetString("NextSnippet", resourceCulture); }
        }

        public static string Night
        {
            get { return ResourceManager.GetString("Night", resourceCulture); }
        }

        public static string No
        {
            get { return ResourceManager.GetString("No", resourceCulture); }
        }

        public static string NoCalibrationFound
        {
            get { return ResourceManager.GetString("NoCalibrationFound", resourceCulture); }
        }

        public static string NoDataAvailable
        {
            get { return ResourceManager.GetString("NoDataAvailable", resourceCulture); }
        }

        public static string NoPicturesFound
        {
            get { return ResourceManager.GetString("NoPicturesFound", resourceCulture); }
        }

        public static string NoReportSelected
        {
            get { return ResourceManager.GetString("NoReportSelected", resourceCulture); }
        }

        public static string NoThresholdAbridged
        {
            get { return ResourceManager.GetString("NoThresholdAbridged", resourceCulture); }
        }

        public static string NoUpdatesForInstrument
        {
            get { return ResourceManager.GetString("NoUpdatesForInstrument", resourceCulture); }
        }

        public static string NoVariables
        {
            get { return ResourceManager.GetString("NoVariables", resourceCulture); }
        }

        /// <summary>
        /// NoiseAtWorkDose, NoiseAtWorkEU and NoiseAtWorkUK are separate entries. No region or mode
        /// is passed in, so the caller picks the key.
        /// </summary>
        public static string NoiseAtWorkDose
        {
            get { return ResourceManager.GetString("NoiseAtWorkDose", resourceCulture); }
        }

        public static string NoiseAtWorkEU
        {
            get { return ResourceManager.GetString("NoiseAtWorkEU", resourceCulture); }
        }

        public static string NoiseAtWorkUK
        {
            get { return ResourceManager.GetString("NoiseAtWorkUK", resourceCulture); }
        }

        public static string None
        {
            get { return ResourceManager.GetString("None", resourceCulture); }
        }

        public static string Notes
        {
            get { return ResourceManager.GetString("Notes", resourceCulture); }
        }

        public static string NumberOrName
        {
            get { return ResourceManager.GetString("NumberOrName", resourceCulture); }
        }

        public static string OK
        {
            get { return ResourceManager.GetString("OK", resourceCulture); }
        }

        /// <summary>
        /// Octave, _11Octave and _13Octave are unrelated lookups. The leading underscore in the
        /// latter two is part of both identifier and key.
        /// </summary>
        public static string Octave
        {
            get { return ResourceManager.GetString("Octave", resourceCulture); }
        }

        public static string Off
        {
            get { return ResourceManager.GetString("Off", resourceCulture); }
        }

        public static string Offset
        {
            get { return ResourceManager.GetString("Offset", resourceCulture); }
        }

        public static string OnScreen
        {
            get { return ResourceManager.GetString("OnScreen", resourceCulture); }
        }

        public static string Open
        {
            get { return ResourceManager.GetString("Open", resourceCulture); }
        }

        public static string OpenAfterDownload
        {
            get { return ResourceManager.GetString("OpenAfterDownload", resourceCulture); }
        }

        public static string OpenAfterSave
        {
            get { return ResourceManager.GetString("OpenAfterSave", resourceCulture); }
        }

        public static string OpenFile
        {
            get { return ResourceManager.GetString("OpenFile", resourceCulture); }
        }

        public static string OpenGroup
        {
            get { return ResourceManager.GetString("OpenGroup", resourceCulture); }
        }

        public static string OpenMeasurement
        {
            get { return ResourceManager.GetString("OpenMeasurement", resourceCulture); }
        }

        public static string OpenMeasurements
        {
            get { return ResourceManager.GetString("OpenMeasurements", resourceCulture); }
        }

        public static string OpenXMeasurementsPopup
        {
            get { return ResourceManager.GetString("OpenXMeasurementsPopup", resourceCulture); }
        }

        public static string Operator
        {
            get { return ResourceManager.GetString("Operator", resourceCulture); }
        }

        public static string OptimiseStorage
        {
            get { return ResourceManager.GetString("OptimiseStorage", resourceCulture); }
        }

        public static string OptimisingStorage
        {
            get { return ResourceManager.GetString("OptimisingStorage", resourceCulture); }
        }

        public static string OrCreateNewMarkerType
        {
            get { return ResourceManager.GetString("OrCreateNewMarkerType", resourceCulture); }
        }

        public static string OrganisationOptions
        {
            get { return ResourceManager.GetString("OrganisationOptions", resourceCulture); }
        }

        public static string OrganiseIntoCategories
        {
            get { return ResourceManager.GetString("OrganiseIntoCategories", resourceCulture); }
        }

        public static string Overall
        {
            get { return ResourceManager.GetString("Overall", resourceCulture); }
        }

        public static string Overload
        {
            get { return ResourceManager.GetString("Overload", resourceCulture); }
        }

        /// <summary>
        /// The three PCError keys are read on their own. This class raises no error itself, and
        /// returning one of these texts reports nothing unless the caller shows it.
        /// </summary>
        public static string PCErrorDifferentTH
        {
            get { return ResourceManager.GetString("PCErrorDifferentTH", resourceCulture); }
        }

        public static string PCErrorMovAvgPeriod
        {
            get { return ResourceManager.GetString("PCErrorMovAvgPeriod", resourceCulture); }
        }

        public static string PCErrorTaktMaxTHRate
        {
            get { return ResourceManager.GetString("PCErrorTaktMaxTHRate", resourceCulture); }
        }

        public static string PackDatabase
        {
            get { return ResourceManager.GetString("PackDatabase", resourceCulture); }
        }

        public static string Pause
        {
            get { return ResourceManager.GetString("Pause", resourceCulture); }
        }

        public static string Peak
        {
            get { return ResourceManager.GetString("Peak", resourceCulture); }
        }

        public static string PeakFrequencyWeighting
        {
            get { return ResourceManager.GetString("PeakFrequencyWeighting", resourceCulture); }
        }

        public static string People
        {
            get { return ResourceManager.GetString("People", resourceCulture); }
        }

        public static string Person
        {
            get { return ResourceManager.GetString("Person", resourceCulture); }
        }

        public static string Picture
        {
            get { return ResourceManager.GetString("Picture", resourceCulture); }
        }

        public static string Place
        {
            get { return ResourceManager.GetString("Place", resourceCulture); }
        }

        public static string Places
        {
            get { return ResourceManager.GetString("Places", resourceCulture); }
        }

        public static string Play
        {
            get { return ResourceManager.GetString("Play", resourceCulture); }
        }

        public static string PlayAudioNote
        {
            get { return ResourceManager.GetString("PlayAudioNote", resourceCulture); }
        }

        /// <summary>
        /// PlayPause is a key of its own, not a joining of Play and Pause. Each of the three is
        /// fetched separately and may come from a different fallback level.
        /// </summary>
        public static string PlayPause
        {
            get { return ResourceManager.GetString("PlayPause", resourceCulture); }
        }

        public static string PleaseWait
        {
            get { return ResourceManager.GetString("PleaseWait", resourceCulture); }
        }

        public static string Plus20dB
        {
            get { return ResourceManager.GetString("Plus20dB", resourceCulture); }
        }

        public static string PortA
        {
            get { return ResourceManager.GetString("PortA", resourceCulture); }
        }

        public static string PortB
        {
            get { return ResourceManager.GetString("PortB", resourceCulture); }
        }

        public static string Position
        {
            get { return ResourceManager.GetString("Position", resourceCulture); }
        }

        public static string PressStartToUpdate
        {
            get { return ResourceManager.GetString("PressStartToUpdate", resourceCulture); }
        }

        public static string Preview
        {
            get { return ResourceManager.GetString("Preview", resourceCulture); }
        }

        public static string Previous
        {
            get { return ResourceManager.GetString("Previous", resourceCulture); }
        }

        /// <summary>
        /// PreviousSnippet and NextSnippet stand apart from Previous and Next. The shorter keys are
        /// not reused for the longer ones.
        /// </summary>
        public static string PreviousSnippet
        {
            get { return ResourceManager.GetString("PreviousSnippet", resourceCulture); }
        }

        public static string Print
        {
            get { return ResourceManager.GetString("Print", resourceCulture); }
        }

        public static string ProcessingTimeHistoryPercent
        {
            get { return ResourceManager.GetString("ProcessingTimeHistoryPercent", resourceCulture); }
        }

        public static string Product
        {
            get { return ResourceManager.GetString("Product", resourceCulture); }
        }

        public static string Project
        {
            get { return ResourceManager.GetString("Project", resourceCulture); }
        }

        public static string ProjectedExposure
        {
            get { return ResourceManager.GetString("ProjectedExposure", resourceCulture); }
        }

        public static string ProjectedLEX
        {
            get { return ResourceManager.GetString("ProjectedLEX", resourceCulture); }
        }

        public static string Projects
        {
            get { return ResourceManager.GetString("Projects", resourceCulture); }
        }

        public static string QuickReport
        {
            get { return ResourceManager.GetString("QuickReport", resourceCulture); }
        }

        public static string QuickSettings
        {
            get { return ResourceManager.GetString("QuickSettings", resourceCulture); }
        }

        public static string Range
        {
            get { return ResourceManager.GetString("Range", resourceCulture); }
        }

        public static string Reader
        {
            get { return ResourceManager.GetString("Reader", resourceCulture); }
        }

        public static string Ready
        {
            get { return ResourceManager.GetString("Ready", resourceCulture); }
        }

        public static string RecalDue
        {
            get { return ResourceManager.GetString("RecalDue", resourceCulture); }
        }

        public static string Recommended
        {
            get { return ResourceManager.GetString("Recommended", resourceCulture); }
        }

        public static string Reconnect
        {
            get { return ResourceManager.GetString("Reconnect", resourceCulture); }
        }

        public static string Red
        {
            get { return ResourceManager.GetString("Red", resourceCulture); }
        }

        public static string Refresh
        {
            get { return ResourceManager.GetString("Refresh", resourceCulture); }
        }

        public static string ReleaseNotes
        {
            get { return ResourceManager.GetString("ReleaseNotes", resourceCulture); }
        }

        public static string Remainder
        {
            get { return ResourceManager.GetString("Remainder", resourceCulture); }
        }

        public static string Remove
        {
            get { return ResourceManager.GetString("Remove", resourceCulture); }
        }

        public static string RemoveFromGroup
        {
            get { return ResourceManager.GetString("RemoveFromGroup", resourceCulture); }
        }

        public static string RemoveGroup
        {
            get { return ResourceManager.GetString("RemoveGroup", resourceCulture); }
        }

        public static string RemoveMarker
        {
            get { return ResourceManager.GetString("RemoveMarker", resourceCulture); }
        }

        public static string RemoveReport
        {
            get { return ResourceManager.GetString("RemoveReport", resourceCulture); }
        }

        public static string Repeat
        {
            get { return ResourceManager.GetString("Repeat", resourceCulture); }
        }

        public static string ReportDescription
        {
            get { return ResourceManager.GetString("ReportDescription", resourceCulture); }
        }

        public static string ReportInvalid
        {
            get { return ResourceManager.GetString("ReportInvalid", resourceCulture); }
        }

        public static string ReportNoData
        {
            get { return ResourceManager.GetString("ReportNoData", resourceCulture); }
        }

        public static string ReportReady
        {
            get { return ResourceManager.GetString("ReportReady", resourceCulture); }
        }

        /// <summary>
        /// The Report_ keys, including Report_doseBadge_Summary with its lowercase d, are looked up
        /// exactly as written. Ordinal order puts Report_doseBadge_Summary after
        /// Report_TimeHistory, because lowercase letters sort after uppercase.
        /// </summary>
        public static string Report_Exposure
        {
            get { return ResourceManager.GetString("Report_Exposure", resourceCulture); }
        }

        public static string Report_HearingDefender
        {
            get { return ResourceManager.GetString("Report_HearingDefender", resourceCulture); }
        }

        public static string Report_HearingDefenderList
        {
            get { return ResourceManager.GetString("Report_HearingDefenderList", resourceCulture); }
        }

        public static string Report_Octave
        {
            get { return ResourceManager.GetString("Report_Octave", resourceCulture); }
        }

        public static string Report_Summary
        {
            get { return ResourceManager.GetString("Report_Summary", resourceCulture); }
        }

        public static string Report_TimeHistory
        {
            get { return ResourceManager.GetString("Report_TimeHistory", resourceCulture); }
        }

        public static string Report_doseBadge_Summary
        {
            get { return ResourceManager.GetString("Report_doseBadge_Summary", resourceCulture); }
        }

        /// <summary>
        /// Reports shares a stem with the Report_ keys but is an unrelated lookup. It sorts after
        /// them because the underscore comes before lowercase letters.
        /// </summary>
        public static string Reports
        {
            get { return ResourceManager.GetString("Reports", resourceCulture); }
        }

        public static string Restart
        {
            get { return ResourceManager.GetString("Restart", resourceCulture); }
        }

        public static string RestartingInstrument
        {
            get { return ResourceManager.GetString("RestartingInstrument", resourceCulture); }
        }

        public static string RestoreSelected
        {
            get { return ResourceManager.GetString("RestoreSelected", resourceCulture); }
        }

        public static string Resultant
        {
            get { return ResourceManager.GetString("Resultant", resourceCulture); }
        }

        public static string SampleDownloadError
        {
            get { return ResourceManager.GetString("SampleDownloadError", resourceCulture); }
        }

        public static string Save
        {
            get { return ResourceManager.GetString("Save", resourceCulture); }
        }

        public static string SaveImage
        {
            get { return ResourceManager.GetString("SaveImage", resourceCulture); }
        }

        /// <summary>
        /// SaveImageFilter, like ExportFilter, is returned as raw text. Whatever syntax a caller
        /// expects in it is neither checked nor built here.
        /// </summary>
        public static string SaveImageFilter
        {
            get { return ResourceManager.GetString("SaveImageFilter", resourceCulture); }
        }

        public static string SaveImageName
        {
            get { return ResourceManager.GetString("SaveImageName", resourceCulture); }
        }

        public static string SaveInstrumentClose
        {
            get { return ResourceManager.GetString("SaveInstrumentClose", resourceCulture); }
        }

        public static string SaveRunningPrompt
        {
            get { return ResourceManager.GetString("SaveRunningPrompt", resourceCulture); }
        }

        public static string SaveToFile
        {
            get { return ResourceManager.GetString("SaveToFile", resourceCulture); }
        }

        public static string SaveToInstrument
        {
            get { return ResourceManager.GetString("SaveToInstrument", resourceCulture); }
        }

        public static string SavingChanges
        {
            get { return ResourceManager.GetString("SavingChanges", resourceCulture); }
        }

        public static string SavingReport
        {
            get { return ResourceManager.GetString("SavingReport", resourceCulture); }
        }

        public static string Screen
        {
            get { return ResourceManager.GetString("Screen", resourceCulture); }
        }

        public static string ScreenBrightness
        {
            get { return ResourceManager.GetString("ScreenBrightness", resourceCulture); }
        }

        public static string ScreenDim
        {
            get { return ResourceManager.GetString("ScreenDim", resourceCulture); }
        }

        public static string ScreenSaver
        {
            get { return ResourceManager.GetString("ScreenSaver", resourceCulture); }
        }

        public static string Search
        {
            get { return ResourceManager.GetString("Search", resourceCulture); }
        }

        /// <summary>
        /// This class has no plain Second or Seconds key, unlike the Minute and Hour pairs. XSecond
        /// and XSeconds are the other entries about seconds.
        /// </summary>
        public static string SecondAbridged
        {
            get { return ResourceManager.GetString("SecondAbridged", resourceCulture); }
        }

        public static string Select
        {
            get { return ResourceManager.GetString("Select", resourceCulture); }
        }

        public static string SelectAll
        {
            get { return ResourceManager.GetString("SelectAll", resourceCulture); }
        }

        public static string SelectBrightness
        {
            get { return ResourceManager.GetString("SelectBrightness", resourceCulture); }
        }

        public static string SelectDatabase
        {
            get { return ResourceManager.GetString("SelectDatabase", resourceCulture); }
        }

        public static string SelectDateFormat
        {
            get { return ResourceManager.GetString("SelectDateFormat", resourceCulture); }
        }

        public static string SelectExistingMarker
        {
            get { return ResourceManager.GetString("SelectExistingMarker", resourceCulture); }
        }

        public static string SelectFirmware
        {
            get { return ResourceManager.GetString("SelectFirmware", resourceCulture); }
        }

        public static string SelectFlagToBegin
        {
            get { return ResourceManager.GetString("SelectFlagToBegin", resourceCulture); }
        }

        public static string SelectIntegrators
        {
            get { return ResourceManager.GetString("SelectIntegrators", resourceCulture); }
        }

        public static string SelectLanguage
        {
            get { return ResourceManager.GetString("SelectLanguage", resourceCulture); }
        }

        public static string SelectStorageRate
        {
            get { return ResourceManager.GetString("SelectStorageRate", resourceCulture); }
        }

        public static string SelectTimeFormat
        {
            get { return ResourceManager.GetString("SelectTimeFormat", resourceCulture); }
        }

        public static string SelectedDefenderReport
        {
            get { return ResourceManager.GetString("SelectedDefenderReport", resourceCulture); }
        }

        public static string Selection
        {
            get { return ResourceManager.GetString("Selection", resourceCulture); }
        }

        public static string SerialNumber
        {
            get { return ResourceManager.GetString("SerialNumber", resourceCulture); }
        }

        public static string SerialPortModes
        {
            get { return ResourceManager.GetString("SerialPortModes", resourceCulture); }
        }

        /// <summary>
        /// Set, Set1 and Set2 are three entries. Set1 and Set2 are not derived from Set by
        /// appending a number at run time.
        /// </summary>
        public static string Set
        {
            get { return ResourceManager.GetString("Set", resourceCulture); }
        }

        public static string Set1
        {
            get { return ResourceManager.GetString("Set1", resourceCulture); }
        }

        public static string Set2
        {
            get { return ResourceManager.GetString("Set2", resourceCulture); }
        }

        public static string SetClockToCurrentTime
        {
            get { return ResourceManager.GetString("SetClockToCurrentTime", resourceCulture); }
        }

        public static string SetLevelAxisLimits
        {
            get { return ResourceManager.GetString("SetLevelAxisLimits", resourceCulture); }
        }

        public static string Settings
        {
            get { return ResourceManager.GetString("Settings", resourceCulture); }
        }

        public static string SharedFolder
        {
            get { return ResourceManager.GetString("SharedFolder", resourceCulture); }
        }

        public static string Show2DecimalPlaces
        {
            get { return ResourceManager.GetString("Show2DecimalPlaces", resourceCulture); }
        }

        /// <summary>
        /// ShowA and the other Show keys are each a single text lookup with no link to any setting.
        /// Reading one neither tests nor changes whether anything is shown.
        /// </summary>
        public static string ShowA
        {
            get { return ResourceManager.GetString("ShowA", resourceCulture); }
        }

        public static string ShowAllMeasurements
        {
            get { return ResourceManager.GetString("ShowAllMeasurements", resourceCulture); }
        }

        public static string ShowAudioMarkers
        {
            get { return ResourceManager.GetString("ShowAudioMarkers", resourceCulture); }
        }

        public static string ShowC
        {
            get { return ResourceManager.GetString("ShowC", resourceCulture); }
        }

        public static string ShowCalibrations
        {
            get { return ResourceManager.GetString("ShowCalibrations", resourceCulture); }
        }

        public static string ShowCustomLogo
        {
            get { return ResourceManager.GetString("ShowCustomLogo", resourceCulture); }
        }

        public static string ShowDose
        {
            get { return ResourceManager.GetString("ShowDose", resourceCulture); }
        }

        public static string ShowEstDose
        {
            get { return ResourceManager.GetString("ShowEstDose", resourceCulture); }
        }

        public static string ShowEstExposure
        {
            get { return ResourceManager.GetString("ShowEstExposure", resourceCulture); }
        }

        public static string ShowEventMarkers
        {
            get { return ResourceManager.GetString("ShowEventMarkers", resourceCulture); }
        }

        public static string ShowExposure
        {
            get { return ResourceManager.GetString("ShowExposure", resourceCulture); }
        }

        public static string ShowFlightMarkers
        {
            get { return ResourceManager.GetString("ShowFlightMarkers", resourceCulture); }
        }

        public static string ShowLAE
        {
            get { return ResourceManager.GetString("ShowLAE", resourceCulture); }
        }

        public static string ShowNewMeasurements
        {
            get { return ResourceManager.GetString("ShowNewMeasurements", resourceCulture); }
        }

        public static string ShowOctaveBands
        {
            get { return ResourceManager.GetString("ShowOctaveBands", resourceCulture); }
        }

        public static string ShowOnlyCorrelatedItems
        {
            get { return ResourceManager.GetString("ShowOnlyCorrelatedItems", resourceCulture); }
        }

        public static string ShowPerson
        {
            get { return ResourceManager.GetString("ShowPerson", resourceCulture); }
        }

        public static string ShowPlace
        {
            get { return ResourceManager.GetString("ShowPlace", resourceCulture); }
        }

        public static string ShowProject
        {
            get { return ResourceManager.GetString("ShowProject", resourceCulture); }
        }

        public static string ShowTimeHistory
        {
            get { return ResourceManager.GetString("ShowTimeHistory", resourceCulture); }
        }

        public static string ShowTriggerMarkers
        {
            get { return ResourceManager.GetString("ShowTriggerMarkers", resourceCulture); }
        }

        public static string ShowUserMarkers
        {
            get { return ResourceManager.GetString("ShowUserMarkers", resourceCulture); }
        }

        /// <summary>
        /// Inside this class, Single names this property, so any use of System.Single here must be
        /// written in full. The float keyword is unaffected, because keywords are not looked up by
        /// name.
        /// </summary>
        public static string Single
        {
            get { return ResourceManager.GetString("Single", resourceCulture); }
        }

        public static string Site
        {
            get { return ResourceManager.GetString("Site", resourceCulture); }
        }

        public static string Size
        {
            get { return ResourceManager.GetString("Size", resourceCulture); }
        }

        public static string Skip
        {
            get { return ResourceManager.GetString("Skip", resourceCulture); }
        }

        public static string Slow
        {
            get { return ResourceManager.GetString("Slow", resourceCulture); }
        }

        public static string Small
        {
            get { return ResourceManager.GetString("Small", resourceCulture); }
        }

        public static string SnippetList
        {
            get { return ResourceManager.GetString("SnippetList", resourceCulture); }
        }

        public static string SoftwareUpdateRequired
        {
            get { return ResourceManager.GetString("SoftwareUpdateRequired", resourceCulture); }
        }

        public static string SortBy
        {
            get { return ResourceManager.GetString("SortBy", resourceCulture); }
        }

        /// <summary>
        /// StandardMode and AdvancedMode are separate entries. No mode state lives in this class,
        /// so the caller picks the key that matches its own mode.
        /// </summary>
        public static string StandardMode
        {
            get { return ResourceManager.GetString("StandardMode", resourceCulture); }
        }

        public static string Start
        {
            get { return ResourceManager.GetString("Start", resourceCulture); }
        }

        public static string StartAction
        {
            get { return ResourceManager.GetString("StartAction", resourceCulture); }
        }

        public static string StartDate
        {
            get { return ResourceManager.GetString("StartDate", resourceCulture); }
        }

        public static string StartTime
        {
            get { return ResourceManager.GetString("StartTime", resourceCulture); }
        }

        public static string StartUpdate
        {
            get { return ResourceManager.GetString("StartUpdate", resourceCulture); }
        }

        public static string StartingCore
        {
            get { return ResourceManager.GetString("StartingCore", resourceCulture); }
        }

        public static string StartingDownload
        {
            get { return ResourceManager.GetString("StartingDownload", resourceCulture); }
        }

        public static string StatisticalLevels_Ln
        {
            get { return ResourceManager.GetString("StatisticalLevels_Ln", resourceCulture); }
        }

        public static string Status
        {
            get { return ResourceManager.GetString("Status", resourceCulture); }
        }

        /// <summary>
        /// Stop1 is the only key with this stem here; this class has no plain "Stop" lookup. A
        /// caller that needs stop text reads Stop1.
        /// </summary>
        public static string Stop1
        {
            get { return ResourceManager.GetString("Stop1", resourceCulture); }
        }

        public static string Storage
        {
            get { return ResourceManager.GetString("Storage", resourceCulture); }
        }

        public static string StoringMeasurements
        {
            get { return ResourceManager.GetString("StoringMeasurements", resourceCulture); }
        }

        public static string SubProjectOf
        {
            get { return ResourceManager.GetString("SubProjectOf", resourceCulture); }
        }

        public static string Summary
        {
            get { return ResourceManager.GetString("Summary", resourceCulture); }
        }

        public static string SummaryTab
        {
            get { return ResourceManager.GetString("SummaryTab", resourceCulture); }
        }

        public static string TWA1
        {
            get { return ResourceManager.GetString("TWA1", resourceCulture); }
        }

        public static string ThankyouNova
        {
            get { return ResourceManager.GetString("ThankyouNova", resourceCulture); }
        }

        public static string ThenChooseExactOptions
        {
            get { return ResourceManager.GetString("ThenChooseExactOptions", resourceCulture); }
        }

        public static string Threshold
        {
            get { return ResourceManager.GetString("Threshold", resourceCulture); }
        }

        public static string ThresholdAbridged
        {
            get { return ResourceManager.GetString("ThresholdAbridged", resourceCulture); }
        }

        /// <summary>
        /// Time, Time_, Time_HHMMSS_12 and Time_HHMMSS_24 are four entries. Time and Time_ differ
        /// only by the underscore, so a dropped underscore in a literal silently returns the other
        /// text.
        /// </summary>
        public static string Time
        {
            get { return ResourceManager.GetString("Time", resourceCulture); }
        }

        public static string TimeHistory
        {
            get { return ResourceManager.GetString("TimeHistory", resourceCulture); }
        }

        public static string TimeHistoryRate
        {
            get { return ResourceManager.GetString("TimeHistoryRate", resourceCulture); }
        }

        public static string TimeSpanTooGreatForCalcError
        {
            get { return ResourceManager.GetString("TimeSpanTooGreatForCalcError", resourceCulture); }
        }

        public static string TimeWeighting
        {
            get { return ResourceManager.GetString("TimeWeighting", resourceCulture); }
        }

        public static string Time_
        {
            get { return ResourceManager.GetString("Time_", resourceCulture); }
        }

        /// <summary>
        /// The text is returned unparsed. This class neither validates it nor applies it to a
        /// DateTime, so any pattern a caller takes from it is checked only where it is used.
        /// </summary>
        public static string Time_HHMMSS_12
        {
            get { return ResourceManager.GetString("Time_HHMMSS_12", resourceCulture); }
        }

        public static string Time_HHMMSS_24
        {
            get { return ResourceManager.GetString("Time_HHMMSS_24", resourceCulture); }
        }

        public static string ToTime
        {
            get { return ResourceManager.GetString("ToTime", resourceCulture); }
        }

        public static string Tools
        {
            get { return ResourceManager.GetString("Tools", resourceCulture); }
        }

        public static string Total
        {
            get { return ResourceManager.GetString("Total", resourceCulture); }
        }

        /// <summary>
        /// Inside this class, the simple name Type refers to this string property, not to
        /// System.Type. The typeof(Language) call in the ResourceManager getter is unaffected,
        /// because typeof is an operator keyword. A field or local of that type declared here would
        /// need System.Type written out.
        /// </summary>
        public static string Type
        {
            get { return ResourceManager.GetString("Type", resourceCulture); }
        }

        public static string ULTExceedanceDuration
        {
            get { return ResourceManager.GetString("ULTExceedanceDuration", resourceCulture); }
        }

        public static string Unlimited
        {
            get { return ResourceManager.GetString("Unlimited", resourceCulture); }
        }

        public static string Unweighted
        {
            get { return ResourceManager.GetString("Unweighted", resourceCulture); }
        }

        public static string Update
        {
            get { return ResourceManager.GetString("Update", resourceCulture); }
        }

        public static string UpdateAvailble
        {
            get { return ResourceManager.GetString("UpdateAvailble", resourceCulture); }
        }

        public static string UpdateFailedMessage
        {
            get { return ResourceManager.GetString("UpdateFailedMessage", resourceCulture); }
        }

        public static string UpdateToLatestFirmware
        {
            get { return ResourceManager.GetString("UpdateToLatestFirmware", resourceCulture); }
        }

        public static string UploadFirmware
        {
            get { return ResourceManager.GetString("UploadFirmware", resourceCulture); }
        }

        public static string Uploading
        {
            get { return ResourceManager.GetString("Uploading", resourceCulture); }
        }

        public static string UpperExposureActionLevel
        {
            get { return ResourceManager.GetString("UpperExposureActionLevel", resourceCulture); }
        }

        public static string UpperPeakActionLevel
        {
            get { return ResourceManager.GetString("UpperPeakActionLevel", resourceCulture); }
        }

        public static string UseAutoBrightness
        {
            get { return ResourceManager.GetString("UseAutoBrightness", resourceCulture); }
        }

        public static string UseDefenders
        {
            get { return ResourceManager.GetString("UseDefenders", resourceCulture); }
        }

        public static string UseSetupWizardToCustomise
        {
            get { return ResourceManager.GetString("UseSetupWizardToCustomise", resourceCulture); }
        }

        /// <summary>
        /// UserIntegratorA and UserIntegratorB differ in their final letter only. Each is a fixed
        /// key, with no parameter choosing between them.
        /// </summary>
        public static string UserIntegratorA
        {
            get { return ResourceManager.GetString("UserIntegratorA", resourceCulture); }
        }

        public static string UserIntegratorB
        {
            get { return ResourceManager.GetString("UserIntegratorB", resourceCulture); }
        }

        public static string Value
        {
            get { return ResourceManager.GetString("Value", resourceCulture); }
        }

        public static string Variables
        {
            get { return ResourceManager.GetString("Variables", resourceCulture); }
        }

        public static string VdBCorrection
        {
            get { return ResourceManager.GetString("VdBCorrection", resourceCulture); }
        }

        public static string Verifying
        {
            get { return ResourceManager.GetString("Verifying", resourceCulture); }
        }

        /// <summary>
        /// Inside this class, the simple name Version means this string property. System.Version
        /// has to be written in full in any code added here.
        /// </summary>
        public static string Version
        {
            get { return ResourceManager.GetString("Version", resourceCulture); }
        }

        public static string ViewMenu
        {
            get { return ResourceManager.GetString("ViewMenu", resourceCulture); }
        }

        public static string ViewSettings
        {
            get { return ResourceManager.GetString("ViewSettings", resourceCulture); }
        }

        public static string Volume
        {
            get { return ResourceManager.GetString("Volume", resourceCulture); }
        }

        public static string WarningDifferentIntegrators
        {
            get { return ResourceManager.GetString("WarningDifferentIntegrators", resourceCulture); }
        }

        public static string WarningPictureTooLarge
        {
            get { return ResourceManager.GetString("WarningPictureTooLarge", resourceCulture); }
        }

        public static string Week
        {
            get { return ResourceManager.GetString("Week", resourceCulture); }
        }

        public static string Weekly
        {
            get { return ResourceManager.GetString("Weekly", resourceCulture); }
        }

        public static string Welcome
        {
            get { return ResourceManager.GetString("Welcome", resourceCulture); }
        }

        public static string Width
        {
            get { return ResourceManager.GetString("Width", resourceCulture); }
        }

        /// <summary>
        /// XDay and XDays are singular and plural entries; the same holds for XHour/XHours,
        /// XMinute/XMinutes and XSecond/XSeconds. XMins sits beside XMinutes as its own key. The
        /// caller chooses by count, and this class inserts no number into the text.
        /// </summary>
        public static string XDay
        {
            get { return ResourceManager.GetString("XDay", resourceCulture); }
        }

        public static string XDays
        {
            get { return ResourceManager.GetString("XDays", resourceCulture); }
        }

        public static string XFreqWeightingAbridged
        {
            get { return ResourceManager.GetString("XFreqWeightingAbridged", resourceCulture); }
        }

        public static string XHour
        {
            get { return ResourceManager.GetString("XHour", resourceCulture); }
        }

        public static string XHours
        {
            get { return ResourceManager.GetString("XHours", resourceCulture); }
        }

        public static string XMins
        {
            get { return ResourceManager.GetString("XMins", resourceCulture); }
        }

        public static string XMinute
        {
            get { return ResourceManager.GetString("XMinute", resourceCulture); }
        }

        public static string XMinutes
        {
            get { return ResourceManager.GetString("XMinutes", resourceCulture); }
        }

        public static string XSecond
        {
            get { return ResourceManager.GetString("XSecond", resourceCulture); }
        }

        public static string XSeconds
        {
            get { return ResourceManager.GetString("XSeconds", resourceCulture); }
        }

        public static string XWeighted
        {
            get { return ResourceManager.GetString("XWeighted", resourceCulture); }
        }

        public static string Yellow
        {
            get { return ResourceManager.GetString("Yellow", resourceCulture); }
        }

        public static string Yes
        {
            get { return ResourceManager.GetString("Yes", resourceCulture); }
        }

        /// <summary>
        /// Zoom, ZoomAll and ZoomPrevious are three lookups. None changes any zoom state; they only
        /// return text.
        /// </summary>
        public static string Zoom
        {
            get { return ResourceManager.GetString("Zoom", resourceCulture); }
        }

        public static string ZoomAll
        {
            get { return ResourceManager.GetString("ZoomAll", resourceCulture); }
        }

        public static string ZoomPrevious
        {
            get { return ResourceManager.GetString("ZoomPrevious", resourceCulture); }
        }

        /// <summary>
        /// A C# identifier cannot start with a digit, so the property carries a leading underscore.
        /// The key literal keeps the same underscore, so the resource entry must have it too.
        /// </summary>
        public static string _10Minutes
        {
            get { return ResourceManager.GetString("_10Minutes", resourceCulture); }
        }

        public static string _11Octave
        {
            get { return ResourceManager.GetString("_11Octave", resourceCulture); }
        }

        public static string _13Octave
        {
            get { return ResourceManager.GetString("_13Octave", resourceCulture); }
        }

        /// <summary>
        /// Comes last because ordinal order puts lowercase first letters after the underscore. The
        /// lowercase name is valid C#, and it is distinct from any DB or Db member, because both
        /// identifiers and keys are case-sensitive.
        /// </summary>
        public static string dB
        {
            // Like every property here, this getter passes the field resourceCulture rather than
            // the Culture property. The two always hold the same value, because Culture reads and
            // writes that field directly.
            get { return ResourceManager.GetString("dB", resourceCulture); }
        }
    }
}
