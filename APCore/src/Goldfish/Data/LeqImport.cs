/*
 * Imports a level time history into the database under an existing measurement. SetupImport first
 * lets the base class read the import properties, then requires a non-zero "MeasurementId".
 * SaveToDatabase uses that id to link the TimeHistory row and every marker row, so setup must
 * happen before saving.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LanleLia.Squid.Data.ImportExport;
using LanleLia.Squid.Data;
using System.Collections;
using System.Xml.Serialization;
using LanleLia.Squid.Database;


namespace LanleLia.Goldfish.Data
{
    public class LeqImport : LeqFile
    {
        private int measurementId;

        public override void SetupImport(IDictionary properties)
        {
            base.SetupImport(properties);
            // Only a boxed int is accepted. A missing key or a value of another type leaves the
            // field unchanged, and the check below rejects it if it is still 0.
            if (properties["MeasurementId"] is int)
                measurementId = (int)properties["MeasurementId"];
            if (measurementId == 0)
                throw new ArgumentNullException("required parameter not set");
        }

        protected override void SaveToDatabase(DateTime time, DateTime end, string channelWeighting, List<Measurement> markers, ushort[] timeHistory)
        {
            Measurement tHistory = new Measurement();
            tHistory.TableName = "TimeHistory";
            // Convert ushort[] to byte[]
            byte[] thData = new byte[timeHistory.Length * 2];
            // Each sample becomes two bytes in the machine's byte order as given by BitConverter,
            // so n samples fill 2n bytes.
            for (int i = 0; i < timeHistory.Length; i++)
            {
                byte[] bytes = BitConverter.GetBytes(timeHistory[i]);
                thData[i * 2] = bytes[0];
                thData[i * 2 + 1] = bytes[1];
            }
            tHistory.AddMeasurementValue("StartTime", time);
            tHistory.AddMeasurementValue("EndTime", end);
            tHistory.AddMeasurementValue("Data", thData);
            tHistory.AddMeasurementValue("Name", "LAeq");
            // The weighting is appended to the unit text; for example, a weighting of "A" gives
            // "dBA".
            tHistory.AddMeasurementValue("Units", "dB" + channelWeighting);
            tHistory.AddMeasurementValue("Measurement", measurementId);
            tHistory.ParameterData = "ushort*10";
            tHistory.QuickStore(connection, true);
            // Markers are stored after the time history, and each one is linked to the same
            // measurement, so they go to the measurement's marker table.
            foreach (Measurement m in markers)
            {
                m.TableName = "THAudioMarker";
                m.AddMeasurementValue("Measurement", measurementId);
                m.QuickStore(connection);
            }
        }
    }
}
