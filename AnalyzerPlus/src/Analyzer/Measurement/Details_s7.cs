using LanleLia.Extra;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.GUI;
using LanleLia.Squid.Resources;
using LanleLia.Localisation;
using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;
using LanleLia.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Analyzer.Measurement
{
    /// <summary>
    /// Interaction logic for Details.xaml
    /// </summary>
    public partial class Details : Window
    {
        #region Members
        private List<SimpleListItem> detail;
        private GoldfishMeasurement measurement;
        private GoldfishCore core;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public Details(GoldfishMeasurement measurement, GoldfishCore core)
        {
            InitializeComponent();
            this.measurement = measurement;
            detail = new List<SimpleListItem>();
            // The core also supplies the instrument dictionary used when the rows are built in
            // Window_Loaded.
            this.core = core; //Store the core for rebuilding the info panel on language change
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            // Load Language
            btnClose.Content = LanleLia.Squid.Languages.Language.Close;
            btnExport.Content = LanleLia.Squid.Languages.Language.Export;
        }
        #endregion
        #region Events
        /// <summary>
        /// Called whenever the export menu item is clicked.
        /// </summary>
        private void mnuDetailExport_Click(object sender, RoutedEventArgs e)
        {
            // The menu item and the Export button both export the grid's rows, not the underlying
            // list.
            ExportHelper.ExportFromGridView(this.lstDetail);
        }
        #endregion
        #region Methods
        /// <summary>
        /// Converts an acousting value to a SimpleListItem to be placed into the detailed report view
        /// </summary>
        /// <param name="aVal">An AcousticValue</param>
        /// <returns>A SimpleListItem holding the name, value and units.</returns>
        private SimpleListItem AcousticValueToSimpleListItem(AcousticValue aVal)
        {
            // The name is passed through the string manager to get its localised form. Band names
            // such as "2kHz" depend on that lookup for their display text.
            string name = StringManager.GetString(aVal.Name);
            string value = ShowValueWithUnits(aVal);
            string units = aVal.Units;

            return new SimpleListItem() { Type = name, Value = value, Units = units };
        }

        /// <summary>
        /// Attempts to display the current value with units.
        /// </summary>
        /// <param name="aVal">A value to parse</param>
        /// <returns>If the value can be parsed into a double, the value rounded to 3 decimal 
        /// points.  Otherwise, the original value is returned.</returns>
        /// <remarks>Used specifically for Value as double</remarks>
        internal string ShowValueWithUnits(AcousticValue aVal)
        {
            try
            {
                float parseTest;

                // Numeric boxed values and strings that parse as floats in the internal culture
                // are reformatted; anything else, such as names, times or Yes/No text, is shown
                // with its own ToString unchanged.
                if (aVal.Value is float || aVal.Value is double || aVal.Value is decimal ||
                    (aVal.Value is string && Single.TryParse((string)(object)aVal.Value, System.Globalization.NumberStyles.Float, Converter.INTERNAL_CULTURE, out parseTest)))
                {
                    float showVal = ValueHelper.ToSingle(aVal);
                    // At least one decimal and at most three are shown: 3 becomes "3.0", 12.5
                    // stays "12.5", and 12.34567 becomes "12.346".
                    return showVal.ToString("0.0##");
                }
                return aVal.Value.ToString();
            }
            catch (FormatException)
            {
                // A conversion failure falls back to the raw text instead of leaving the row
                // empty.
                return aVal.Value.ToString();
            }
        }


        /// <summary>
        /// This activates once the window loads.  It loads all the appropriate values
        /// from the database concerning this measurement.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Load Summary and Name
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Summary, "", "")));
            // Each row goes through the same converter, so the name column is localised and
            // numeric values are formatted in the same way throughout.
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Name, measurement.Name, "")));

            // Load Time
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Time, ((LanleLia.Data.MeasurementBase)measurement).StartTime.ToString(), "")));

            // Load Duration
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Duration, measurement.Duration.ToString(), "")));

            // Load Instrument
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Instrument, measurement.GetInstrumentWithType(this.core.AllInstrumentsDict), "")));

            // last level calibration
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Last_Factory_Calibration, measurement.LastFactoryCalibration.ToString(), "")));

            // Before Calibration Information
            CalibrationInformation(true);
            //After Calibration Information
            CalibrationInformation(false);

            // Blank Line
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue("", "", "")));

            // Overall Title
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Overall, "", "")));

            // Load Details
            foreach (AcousticValue av in measurement.Detail.Values)
            {
                // The lowest 3rd octave info ('6.3Hz3', '8Hz3', '10Hz3') is not shown if its part
                // of the library option buy lower band filter.
                if (!GoldfishMeasurement.HIDE_LOWEST_THIRDOCTAVES || (av.Name != "6.3Hz3" && av.Name != "8Hz3" && av.Name != "10Hz3"))
                {
                    // Replace swaps every capital K in the name, not only the one in the suffix,
                    // so "2KHz" becomes "2kHz".
                    if (av.Name.EndsWith("KHz"))
                    {
                        // Spelling change for 1.3.7 to correct from KHz to kHz.  All languages get updated to match.
                        detail.Add(AcousticValueToSimpleListItem(new AcousticValue(av.Name.Replace("K", "k"), av.Value, av.Units)));
                    }
                    else
                    {
                        switch (av.Name)
                        {
                            case "LAFMax115Exceeded":
                                // The value is compared by its text form, which matches both a
                                // boxed bool true and the stored string "True".
                                if (av.Value.ToString() == "True")
                                {
                                    detail.Add(AcousticValueToSimpleListItem(new AcousticValue(av.Name, LanleLia.Squid.Languages.Language.Yes, "")));
                                }
                                else
                                {
                                    detail.Add(AcousticValueToSimpleListItem(new AcousticValue(av.Name, LanleLia.Squid.Languages.Language.No, "")));
                                }
                                break;
                            case "ResetTime":
                                // The stored text is parsed in the internal culture, then written
                                // in the current UI culture, so the display follows the user's
                                // locale.
                                detail.Add(AcousticValueToSimpleListItem(new AcousticValue(av.Name, DateTime.Parse(av.Value.ToString(), Converter.INTERNAL_CULTURE).ToString(), "")));
                                break;
                            case "ReaderLastFactoryCal":
                                // Only the date part is shown for the reader's factory
                                // calibration.
                                detail.Add(AcousticValueToSimpleListItem(new AcousticValue(av.Name, DateTime.Parse(av.Value.ToString(), Converter.INTERNAL_CULTURE).ToShortDateString(), "")));
                                break;
                            default:
                                // Every other value goes through ShowValueWithUnits, which keeps
                                // numeric values to at most three decimals.
                                detail.Add(AcousticValueToSimpleListItem(av));
                                break;
                        }
                    }
                }
            }

            // The warning text goes in the value column with an empty name, so it reads as a note
            // under the list.
            if (measurement.Overload)
            {
                detail.Add(AcousticValueToSimpleListItem(new AcousticValue("", LanleLia.Squid.Languages.Language.Overload, "")));
            }

            if (measurement.LowBattery)
            {
                detail.Add(AcousticValueToSimpleListItem(new AcousticValue("", LanleLia.Squid.Languages.Language.LowBattery, "")));
            }

            // The source is bound once, after the list is complete. A plain List gives no change
            // notifications, so rows added later would not appear.
            lstDetail.ItemsSource = detail;
        }

        /// <summary>
        /// if user wants the before and after calibration information for analyzer measurements
        /// </summary>
        private void CalibrationInformation(bool before)
        {
            // An ID of zero or less means there is no calibration of that kind, and the whole
            // section, including its blank separator, is left out.
            int calID = 0;

            //determine if we are getting the before or after calibration
            if (before)
            {
                calID = measurement.CalibrationBefore;
                if (calID > 0)
                {
                    // A blank row, then a heading, separates this section from the rows above it.
                    detail.Add(AcousticValueToSimpleListItem(new AcousticValue("", "", "")));
                    detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.CalibrationBefore, "", "")));
                }
                else
                {
                    return;
                }
            }
            else
            {
                calID = measurement.CalibrationAfter;
                if (calID > 0)
                {
                    detail.Add(AcousticValueToSimpleListItem(new AcousticValue("", "", "")));
                    detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.CalibrationAfter, "", "")));
                }
                else
                {
                    return;
                }
            }

            //set up default values
            DateTime calTime = new DateTime();
            float level = 0;
            float offset = 0; 

            //get all calibration values for the sepcified ID
            try
            {
                // The connection is read-only and is disposed by the using block, even when a
                // DBException leaves it early.
                using (DBConnection conn = ((LanleLia.Squid.Core)core).MainDatabaseReadOnly)
                {
                    conn.Open();
                    DBCommand comm = new DBCommand();
                    // The left join returns one row for each calibration value, each repeating the
                    // calibration time. The time is therefore taken from whichever row is read
                    // last; all of those rows carry the same time.
                    comm.CommandText = "SELECT [Time], Name, Value FROM Calibration LEFT JOIN CalibrationValue ON Calibration.ID = CalibrationValue.Measurement " +
                        "WHERE Calibration.ID = @ID";
                    // The ID is passed as a parameter instead of being joined into the SQL text.
                    comm.AddParameter("@ID", calID);

                    using (DBReader reader = conn.ExecuteReader(comm))
                    {
                        while (reader.Read())
                        {
                            DateTime time = reader.GetDateTime(0);
                            string name = reader.GetString(1);
                            string value = reader.GetString(2);

                            //set the calibration time
                            calTime = time;

                            //for each individual item return the value
                            if (name == "Level")
                            {
                                try
                                {
                                    // Level is rounded to two decimals, matching the "0.00"
                                    // display format. A value that won't convert keeps the
                                    // previous or default value.
                                    level = (float)Math.Round(Converter.StringToFloat(value), 2);
                                }
                                catch (ConversionException) { }
                            }
                            else if (name == "Offset")
                            {
                                try
                                {
                                    // Offset is rounded to three decimals but displayed with two,
                                    // so 0.1256 is stored as 0.126 and shown as "0.13".
                                    offset = (float)Math.Round(Converter.StringToFloat(value), 3);
                                }
                                catch (ConversionException) { }
                            }
                        }
                    }
                }
            }
            catch (DBException) { }

            // Load time
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Time, calTime.ToString(), "")));

            // Load Level
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Level, level.ToString("0.00"), "")));

            // Load Offset
            detail.Add(AcousticValueToSimpleListItem(new AcousticValue(LanleLia.Squid.Languages.Language.Offset, offset.ToString("0.00"), "")));
        }
        #endregion

        #region Button methods
        private void buttonExportClick(object sender, RoutedEventArgs e)
        {
            // The grid is created by InitializeComponent; the check only prevents an export with
            // no grid.
            if (lstDetail != null)
                ExportHelper.ExportFromGridView(lstDetail);
        }

        private void buttonCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion
    }
}
