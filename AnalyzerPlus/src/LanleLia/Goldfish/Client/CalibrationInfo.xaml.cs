using System;
using System.Collections.Generic;
using System.Windows;
using Analyzer.Measurement;
using LanleLia.Extra;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;
using Lang = LanleLia.Squid.Languages.Language;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Shows the calibrations made before and after a measurement (time, level and offset), and
    /// whether the measurement's audit was verified.
    /// </summary>
    public partial class CalibrationInfo : Window
    {
        private readonly GoldfishCore core;

        public CalibrationInfo(GoldfishMeasurement measurement, GoldfishCore core, bool auditChecked)
        {
            InitializeComponent();
            this.core = core;
            Owner = Application.Current.MainWindow;
            Title = Lang.CalibrationInformation;
            colType.Header = Lang.Name;
            colValue.Header = Lang.Value;
            btnClose.Content = Lang.Close;

            List<SimpleListItem> items = new List<SimpleListItem>();
            if (auditChecked)
            {
                items.Add(Item(Lang.AuditVerified, ""));
            }
            if (measurement.LastFactoryCalibration != DateTime.MinValue)
            {
                items.Add(Item(Lang.Last_Factory_Calibration, measurement.LastFactoryCalibration.ToString()));
            }
            AddCalibration(items, Lang.CalibrationBefore, measurement.CalibrationBefore);
            AddCalibration(items, Lang.CalibrationAfter, measurement.CalibrationAfter);
            lstCalibration.ItemsSource = items;
        }

        private static SimpleListItem Item(string type, string value)
        {
            SimpleListItem item = new SimpleListItem();
            item.Type = type;
            item.Value = value;
            return item;
        }

        /// <summary>
        /// Adds the time, level and offset of one calibration; a calibration id of 0 or less
        /// means none was made.
        /// </summary>
        private void AddCalibration(List<SimpleListItem> items, string heading, int calibrationId)
        {
            if (calibrationId <= 0)
            {
                return;
            }
            items.Add(Item(heading, ""));
            try
            {
                using (DBConnection conn = ((LanleLia.Squid.Core)core).MainDatabaseReadOnly)
                {
                    conn.Open();
                    DBCommand comm = new DBCommand("SELECT [Time], Name, Value FROM Calibration LEFT JOIN CalibrationValue ON Calibration.ID = CalibrationValue.Measurement WHERE Calibration.ID = @ID");
                    comm.AddParameter("@ID", calibrationId);
                    bool first = true;
                    using (DBReader reader = conn.ExecuteReader(comm))
                    {
                        while (reader.Read())
                        {
                            if (first)
                            {
                                items.Add(Item(Lang.Time, reader.GetDateTime(0).ToString()));
                                first = false;
                            }
                            string name = reader.GetString(1);
                            if (name == "Level" || name == "Offset")
                            {
                                float value = Converter.StringToFloat(reader.GetString(2));
                                items.Add(Item(name == "Level" ? Lang.Level : Lang.Offset, value.ToString("0.00")));
                            }
                        }
                    }
                }
            }
            catch (DBException ex)
            {
                LanleLia.ErrorReporter.ErrorLogger.Exception(ex);
            }
            catch (ConversionException ex)
            {
                LanleLia.ErrorReporter.ErrorLogger.Exception(ex);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
