/*
 * Turns a report template's value name into the text written into the generated report for
 * Goldfish measurements, by overriding the base lookup. Level values are taken from the exposure
 * items when there are any, else from the measurements list, else from the single measurement.
 * Level names with no data give "--", and names whose context is missing (no protector, no
 * exposure items) give an empty string. Names the switch does not know are read straight from the
 * single measurement and finally handed to the base lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using LanleLia.Data;
using LanleLia.Extra;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Report;

namespace LanleLia.Goldfish
{
    public partial class GoldfishReport : LanleLia.Squid.Report.Report
    {

        /// <summary>
        /// Each case in the switch returns, so the generic lookup after the switch runs only for
        /// names that no case matches. Which data a case reads depends on which of exposureItems,
        /// measurements and measurement are set. The checks are made in that order on every call,
        /// so a report with both exposure items and measurements shows exposure-based totals.
        /// </summary>
        protected override string SimpleValueLookup(string source)
        {
            switch (source)
            {
                case "Name":
                    // The name is escaped because the returned text is written into the generated
                    // XML report, where a raw '<' or '&' would break the document.
                    return SecurityElement.Escape(measurement.Name);

                case "GroupName":
                    // Gives the group of the first entry in measurements and ignores the rest.
                    // With an empty list the loop body never runs and the result is null, not an
                    // empty string.
                    foreach (var m in measurements)
                        return m.Group.Name;
                    return null;

                case "Instrument":
                    return measurement.GetInstrumentWithType(Core.AllInstrumentsDict);

                case "Instrument2":
                    return measurement.GetInstrument2WithType(Core.AllInstrumentsDict);

                case "Time":
                    return measurement.Time.ToString();

                case "StartTime":
                    if (measurements != null)
                    {
                        // The earliest Time in the list is found by starting from the current
                        // time. An empty list therefore gives "now", and any measurement timed
                        // after now can never become the result. This branch reads each entry's
                        // Time, while the single-measurement fallback reads StartTime.
                        DateTime res = DateTime.Now;
                        foreach (var m in measurements)
                        {
                            if (m.Time < res)
                                res = m.Time;
                        }
                        return res.ToString();
                    }
                    return measurement.StartTime.ToString();

                case "EndTime":
                    if (measurements != null)
                    {
                        // The latest EndTime in the list is found by starting from
                        // DateTime.MinValue, so an empty list gives MinValue formatted as text.
                        DateTime res = DateTime.MinValue;
                        foreach (var m in measurements)
                        {
                            if (m.EndTime > res)
                                res = m.EndTime;
                        }
                        return res.ToString();
                    }
                    return measurement.EndTime.ToString();

                case "Duration":
                    // This uses the same TimeSpanToString formatting as ExpDuration, so the two
                    // durations read alike in a report.
                    return TimeSpanToString(measurement.Duration);

                case "Overload":
                    // The flag gives the localised word when it is set and an empty string when it
                    // is not, so nothing is printed for a normal measurement rather than "--".
                    if (measurement.Overload)
                        return Language.Overload;
                    else
                        return "";

                case "LowBattery":
                    if (measurement.LowBattery)
                        return Language.LowBattery;
                    else
                        return "";

                //----Data-----------------------------------
                case "LAeq":
                    // The list paths combine one stored LAeq per item. The single-measurement path
                    // shows the stored value rounded to 1 decimal. "--" is returned only when a
                    // lone measurement has no LAeq.
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        List<float> Leqs = new List<float>();
                        foreach (var EI in exposureItems)
                        {
                            // An item with no stored LAeq is left out of the list, so it adds
                            // neither energy nor count to the combined value.
                            if (EI.Measurement.GetValue("LAeq") != null)
                                Leqs.Add(EI.Measurement.LAeq);
                        }
                        // RecalculateLeq is handed the values, their count, 0 and the count again,
                        // and the first element of its result is the combined level. That level is
                        // rounded to 1 decimal and shown in the "0.0#" format.
                        return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            List<float> Leqs = new List<float>();
                            foreach (var m in measurements)
                            {
                                if (m.GetValue("LAeq") != null)
                                    Leqs.Add(m.LAeq);
                            }
                            return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                        }
                        else
                        {
                            if (measurement.GetValue("LAeq") != null)
                                return ShowValue(Math.Round(measurement.LAeq, 1));
                        }
                    }
                    return "--";
                case "GroupLAeq":
                    {
                        // Unlike LAeq, each level is paired with its duration in seconds and the
                        // pairs are combined by CombineLeq. The LAeq of an 8-hour measurement
                        // therefore outweighs that of a 1-minute one.
                        var tAcc = new TimeSpan();
                        var Leqs = new List<Tuple<float, float>>();
                        if (exposureItems != null && exposureItems.Length > 0)
                        {
                            foreach (var EI in exposureItems)
                            {
                                if (EI.Measurement.GetValue("LAeq") != null)
                                {
                                    // The exposure item's own Duration is used, not the duration
                                    // of the measurement it points to. An item can therefore count
                                    // for a different time than was recorded.
                                    Leqs.Add(new Tuple<float, float>(EI.Measurement.LAeq, (float)EI.Duration.TotalSeconds));
                                    tAcc = tAcc + EI.Duration;
                                }
                            }
                            float value2 = 0;
                            // The result is rounded to 2 decimals and formatted with
                            // float.ToString, not ShowValue. For example, 84.567 gives "84.57" and
                            // 84.0 gives "84", where ShowValue would give "84.0".
                            value2 = (float)Math.Round((CombineLeq(Leqs)), 2);
                            return value2.ToString();
                        }
                        else
                        {
                            if (measurements != null && measurements.Length > 0)
                            {
                                foreach (var m in measurements)
                                {
                                    // On this path every measurement is added, with no GetValue
                                    // check, unlike the exposure-item path just above it.
                                    Leqs.Add(new Tuple<float, float>(m.LAeq, (float)m.Duration.TotalSeconds));
                                    tAcc = tAcc + m.Duration;
                                }

                                float value3 = 0;
                                value3 = (float)Math.Round((CombineLeq(Leqs)), 2);
                                return value3.ToString();
                            }
                            else
                            {
                                if (measurement.GetValue("LAeq") != null)
                                    return ShowValue(Math.Round(measurement.LAeq, 1));
                            }
                        }
                        return "--";
                    }
                // The exposure and measurements paths match LAeq. Only a lone measurement is
                // recomputed from its LAeq time history and cut to the report's StartDate..EndDate
                // range.
                case "ZoomLAeq":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        List<float> Leqs = new List<float>();
                        foreach (var EI in exposureItems)
                        {
                            if (EI.Measurement.GetValue("LAeq") != null)
                                Leqs.Add(EI.Measurement.LAeq);
                        }
                        return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            List<float> Leqs = new List<float>();
                            foreach (var m in measurements)
                            {
                                if (m.GetValue("LAeq") != null)
                                    Leqs.Add(m.LAeq);
                            }
                            return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                        }
                        else
                        {
                            if (measurement.GetValue("LAeq") != null)
                            {
                                var Markers = new List<Marker>();
                                // GetTimeHistory sets the samplesPerSec field through its out
                                // parameter, and CropTimeHistory below relies on that rate. The
                                // Markers list is created fresh and is not read afterwards here.
                                var LeqHist = ((GoldfishCore)core).GetTimeHistory(measurement, "LAeq", out samplesPerSec, Markers);
                                var LAeqs = new List<float>();

                                // Each Item2 block of the history is appended in order, which
                                // flattens the history into one sample array whose first sample
                                // stands for TimeHistoryStart.
                                foreach (var timeLeqs in LeqHist)
                                {
                                    foreach (var LAeq in timeLeqs.Item2)
                                    {
                                        LAeqs.Add(LAeq);
                                    }
                                }
                                // CropTimeHistory keeps the samples inside StartDate..EndDate. For
                                // example, at 1 sample per second with StartDate 10 s and EndDate
                                // 70 s after TimeHistoryStart, it keeps indices 10 to 69 (60
                                // samples). With no range set, it keeps all samples.
                                float[] croppedLAeqs = CropTimeHistory(LAeqs.ToArray(), (float)samplesPerSec);

                                // The kept samples are combined the same way as the list values,
                                // rounded to 1 decimal.
                                return ShowValue(Math.Round(Converter.RecalculateLeq(croppedLAeqs.ToList(), croppedLAeqs.Length, 0, croppedLAeqs.Length, false)[0], 1));
                            }
                        }
                    }
                    return "--";
                // This is the same procedure as ZoomLAeq, using the stored LCeq values and the
                // "LCeq" time history.
                case "ZoomLCeq":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        List<float> Leqs = new List<float>();
                        foreach (var EI in exposureItems)
                        {
                            if (EI.Measurement.GetValue("LCeq") != null)
                                Leqs.Add(EI.Measurement.LCeq);
                        }
                        return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            List<float> Leqs = new List<float>();
                            foreach (var m in measurements)
                            {
                                if (m.GetValue("LCeq") != null)
                                    Leqs.Add(m.LCeq);
                            }
                            return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                        }
                        else
                        {
                            if (measurement.GetValue("LCeq") != null)
                            {
                                var Markers = new List<Marker>();
                                var LeqHist = ((GoldfishCore)core).GetTimeHistory(measurement, "LCeq", out samplesPerSec, Markers);
                                var LCeqs = new List<float>();

                                foreach (var timeLeqs in LeqHist)
                                {
                                    foreach (var LCeq in timeLeqs.Item2)
                                    {
                                        LCeqs.Add(LCeq);
                                    }
                                }
                                float[] croppedLAeqs = CropTimeHistory(LCeqs.ToArray(), (float)samplesPerSec);

                                return ShowValue(Math.Round(Converter.RecalculateLeq(croppedLAeqs.ToList(), croppedLAeqs.Length, 0, croppedLAeqs.Length, false)[0], 1));
                            }
                        }
                    }
                    return "--";
                // This is the same procedure as ZoomLAeq, using the stored LZeq values and the
                // "LZeq" time history.
                case "ZoomLZeq":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        List<float> Leqs = new List<float>();
                        foreach (var EI in exposureItems)
                        {
                            if (EI.Measurement.GetValue("LZeq") != null)
                                Leqs.Add(EI.Measurement.LZeq);
                        }
                        return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            List<float> Leqs = new List<float>();
                            foreach (var m in measurements)
                            {
                                if (m.GetValue("LZeq") != null)
                                    Leqs.Add(m.LZeq);
                            }
                            return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                        }
                        else
                        {
                            if (measurement.GetValue("LZeq") != null)
                            {
                                var Markers = new List<Marker>();
                                var LeqHist = ((GoldfishCore)core).GetTimeHistory(measurement, "LZeq", out samplesPerSec, Markers);
                                var LZeqs = new List<float>();

                                foreach (var timeLeqs in LeqHist)
                                {
                                    foreach (var LZeq in timeLeqs.Item2)
                                    {
                                        LZeqs.Add(LZeq);
                                    }
                                }
                                float[] croppedLAeqs = CropTimeHistory(LZeqs.ToArray(), (float)samplesPerSec);

                                return ShowValue(Math.Round(Converter.RecalculateLeq(croppedLAeqs.ToList(), croppedLAeqs.Length, 0, croppedLAeqs.Length, false)[0], 1));
                            }
                        }
                    }
                    return "--";
                // With exposure items this is the largest stored LAFMax. Otherwise it is the
                // largest cropped sample of the single measurement's LAF history, and the
                // measurements list is not consulted.
                case "ZoomLAFMax":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        // The maximum starts at 0, so levels at or below 0 dB are never reported;
                        // they show as "0.0".
                        float LAFMax = 0;
                        foreach (var EI in exposureItems)
                        {
                            if (EI.Measurement.LAFMax > LAFMax)
                                LAFMax = EI.Measurement.LAFMax;
                        }
                        return ShowValue(Math.Round(LAFMax, 1));
                    }
                    else
                    {
                        // This path has no "--" case. If the cropped history is empty, the result
                        // is 0 shown as "0.0".
                        float LAFMax = 0;
                        var Markers = new List<Marker>();
                        var trash = ((GoldfishCore)core).GetTimeHistory(measurement, "LAF", out samplesPerSec, Markers);
                        var LAFs = new List<float>();

                        foreach (var timeLAF in trash)
                        {
                            foreach (var LAF in timeLAF.Item2)
                            {
                                LAFs.Add(LAF);
                            }
                        }
                        // The LAF samples are cut to the report's date range exactly as the Zoom
                        // Leq values are, so the maximum covers only that range.
                        float[] croppedLAFs = CropTimeHistory(LAFs.ToArray(), (float)samplesPerSec);
                        var CroppedLAFList = croppedLAFs.ToList();

                        foreach (var LAF in CroppedLAFList)
                        {
                            if (LAF > LAFMax)
                                LAFMax = LAF;
                        }
                        return ShowValue(Math.Round(LAFMax, 1));
                    }
                case "LAeq2":
                    // LAeq2 is read through GetValue and ToSingle on every path. Apart from that
                    // it follows LAeq: list values are combined, a lone measurement is rounded to
                    // 1 decimal, and "--" means no value.
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        List<float> Leqs = new List<float>();
                        foreach (var e in exposureItems)
                        {
                            var val = e.Measurement.GetValue("LAeq2");
                            if (val != null)
                                Leqs.Add(val.ToSingle());
                        }
                        return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            List<float> Leqs = new List<float>();
                            foreach (var m in measurements)
                            {
                                var val = m.GetValue("LAeq2");
                                if (val != null)
                                    Leqs.Add(val.ToSingle());
                            }
                            return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false)[0], 1));
                        }
                        else
                        {
                            var val = measurement.GetValue("LAeq2");
                            if (val != null)
                                return ShowValue(Math.Round(val.ToSingle(), 1));
                        }
                    }
                    return "--";
                // Lavg values can only be combined when they were made with the same integrator.
                // The first item's CustomIntegrator1 is the reference, and RecalculateLeq receives
                // it so the combination follows that integrator.
                case "Lavg1":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        List<float> Leqs = new List<float>();
                        Integrator customIntegrator1 = exposureItems[0].Measurement.CustomIntegrator1;
                        foreach (var e in exposureItems)
                        {
                            // The first item whose integrator differs from the reference ends the
                            // lookup with "--". Mixing, say, a 3 dB and a 5 dB exchange rate
                            // therefore gives no total. Items that match but have no Lavg1 are
                            // skipped.
                            if (e.Measurement.CustomIntegrator1.Equals(customIntegrator1))
                            {
                                var val = e.Measurement.GetValue("Lavg1");
                                if (val != null)
                                    Leqs.Add(val.ToSingle());
                            }
                            else
                                return "--";
                        }
                        // The time weighting is cleared on a copy of the integrator before
                        // recombining, so the measurement's own integrator keeps its settings. The
                        // stored Lavg1 values have already been time-weighted and should only be
                        // energy-averaged here.
                        customIntegrator1 = new Integrator(customIntegrator1);
                        customIntegrator1.timeWeighting = TimeWeighting.None;
                        return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false, customIntegrator1)[0], 1));
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            List<float> Leqs = new List<float>();
                            // On the measurements path the first measurement's integrator is
                            // passed to RecalculateLeq as it is, without the time-weighting copy
                            // made on the exposure path.
                            Integrator customIntegrator1 = measurements[0].CustomIntegrator1;
                            foreach (var m in measurements)
                            {
                                if (m.CustomIntegrator1.Equals(customIntegrator1))
                                {
                                    var val = m.GetValue("Lavg1");
                                    if (val != null)
                                        Leqs.Add(val.ToSingle());
                                }
                                else
                                    return "--";
                            }
                            return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false, customIntegrator1)[0], 1));
                        }
                        else
                        {
                            var val = measurement.GetValue("Lavg1");
                            if (val != null)
                                return ShowValue(Math.Round(val.ToSingle(), 1));
                        }
                    }
                    return "--";
                // This follows Lavg1 with CustomIntegrator2 as the reference. On both paths that
                // integrator is passed to RecalculateLeq unchanged.
                case "Lavg2":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        List<float> Leqs = new List<float>();
                        Integrator customIntegrator2 = exposureItems[0].Measurement.CustomIntegrator2;
                        foreach (var e in exposureItems)
                        {
                            if (e.Measurement.CustomIntegrator2.Equals(customIntegrator2))
                            {
                                var val = e.Measurement.GetValue("Lavg2");
                                if (val != null)
                                    Leqs.Add(val.ToSingle());
                            }
                            else
                                return "--";
                        }
                        return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false, customIntegrator2)[0], 1));
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            List<float> Leqs = new List<float>();
                            Integrator customIntegrator2 = measurements[0].CustomIntegrator2;
                            foreach (var m in measurements)
                            {
                                if (m.CustomIntegrator2.Equals(customIntegrator2))
                                {
                                    var val = m.GetValue("Lavg2");
                                    if (val != null)
                                        Leqs.Add(val.ToSingle());
                                }
                                else
                                    return "--";
                            }
                            return ShowValue(Math.Round(Converter.RecalculateLeq(Leqs.ToArray(), Leqs.Count, 0, Leqs.Count, false, customIntegrator2)[0], 1));
                        }
                        else
                        {
                            var val = measurement.GetValue("Lavg2");
                            if (val != null)
                                return ShowValue(Math.Round(val.ToSingle(), 1));
                        }
                    }
                    return "--";
                case "AssumedLevel":
                    // Without a selected protector, all Defender values and AssumedLevel give an
                    // empty string, so the section stays blank.
                    if (selectedDefender != null)
                    {
                        if (defenderPlus4dB)
                            return ShowValue(selectedDefender.AssumedLevel) + " (+4dB)";
                        return ShowValue(selectedDefender.AssumedLevel);
                    }
                    else
                        return "";
                
                case "DefenderManufacturer":
                    // Manufacturer and product names are escaped for the XML output, as Name is at
                    // the top of the switch.
                    if (selectedDefender != null)
                        return SecurityElement.Escape(selectedDefender.Manufacturer);
                    else
                        return "";

                case "DefenderProduct":
                    if (selectedDefender != null)
                        return SecurityElement.Escape(selectedDefender.Name);
                    else
                        return "";

                case "DefenderType":
                    // Type and Approval are returned as stored, without escaping.
                    if (selectedDefender != null)
                        return selectedDefender.Type;
                    else
                        return "";

                case "DefenderApproval":
                    if (selectedDefender != null)
                        return selectedDefender.Approval;
                    else
                        return "";

                // Each path takes the largest LAFMax, starting from 0. When measurements is null
                // or empty, control falls out of the else block to the single measurement's
                // LAFMax, which is read without a GetValue check.
                case "LAFMax":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        float LAFMax = 0;
                        foreach (ExposureMeasurementItem EI in exposureItems)
                        {
                            if (EI.Measurement.LAFMax > LAFMax)
                                LAFMax = EI.Measurement.LAFMax;
                        }
                        return ShowValue(Math.Round(LAFMax, 1));
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            float maxLAF2 = 0;
                            foreach (var Stamina in measurements)
                            {
                                if (Stamina.LAFMax > maxLAF2)
                                    maxLAF2 = Stamina.LAFMax;
                            }
                            return ShowValue(Math.Round(maxLAF2, 1));
                        }
                    }
                    return ShowValue(Math.Round(measurement.LAFMax, 1));
                // This follows LAFMax, except that a lone measurement with no stored LCPeak gives
                // "--" instead of a number.
                case "LCPeak":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        float LCPeak = 0;
                        foreach (ExposureMeasurementItem EI in exposureItems)
                        {
                            if (EI.Measurement.LCPeak > LCPeak)
                                LCPeak = EI.Measurement.LCPeak;
                        }
                        return ShowValue(Math.Round(LCPeak, 1));
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            float maxLCPeak2 = 0;
                            foreach (GoldfishMeasurement Stamina in measurements)
                            {
                                if (Stamina.LCPeak > maxLCPeak2)
                                    maxLCPeak2 = Stamina.LCPeak;
                            }
                            return ShowValue(Math.Round(maxLCPeak2, 1));
                        }
                        else
                        {
                            if (measurement.GetValue("LCPeak") != null)
                                return ShowValue(Math.Round(measurement.LCPeak, 1));
                        }
                    }
                    return "--";

                case "ExpDuration":
                    // The exposure items' own Durations are added together. For example, items of
                    // 2 h and 30 min give 2:30 in TimeSpanToString's format.
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        TimeSpan tAcc = new TimeSpan();
                        foreach (ExposureMeasurementItem EI in exposureItems)
                        {
                            tAcc = tAcc.Add(EI.Duration);
                        }
                        return TimeSpanToString(tAcc);
                    }
                    else
                        return "";

                case "Exposure":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        // TotalExposure receives DailyExposure to choose between the daily and
                        // weekly level. The result is written with double.ToString, unrounded.
                        double value = LanleLia.Goldfish.Data.ExposureMeasurementItem.TotalExposure(DailyExposure, exposureItems);
                        return value.ToString();
                    }
                    else
                        return "";

                case "FracExposure":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        double Dose = ExposureMeasurementItem.TotalExposure(DailyExposure, exposureItems);
                        // Dose is already the 8-hour (or weekly) level, so the fraction is its
                        // energy against the 85 dB reference: a Dose of 85 gives 1.00000 and a
                        // Dose of 88 about 1.99526.
                        // This is rounded to five places before formatting so that the text
                        // matches the "0.00000" pattern on the next line.
                        double value1 = Math.Round(Math.Pow(10, 0.1 * (Dose - 85)), 5);
                        return value1.ToString("0.00000");
                    }
                    else
                        return "";

                case "ExposureTotalDataName":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        // The heading is "Total" plus the localised name of the first item's data
                        // type. GetColumnName falls back to the raw name, for example "LAeq", when
                        // no translation exists.
                        var dataName = GetColumnName(exposureItems[0].DataType);
                        return Language.Total + " " + dataName;
                    }
                    else
                        return "";

                case "ExposureTotalData":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        string value2 = "";
                        // The first item's DataType decides how every item is read and combined.
                        switch (exposureItems[0].DataType)
                        {
                            case "LAeq":
                            case "LAeq2":

                                List<float> Leqs1 = new List<float>();
                                foreach (var EI in exposureItems)
                                {
                                    // Each item's value is read under the first item's data type
                                    // name, so LAeq and LAeq2 totals share this code.
                                    var val = EI.Measurement.GetValue(exposureItems[0].DataType);
                                    if (val != null)
                                        Leqs1.Add(val.ToSingle());
                                }
                                // With no values found the total is ShowValue(0), that is "0.0",
                                // not "--".
                                if (Leqs1.Count > 0)
                                    value2 = ShowValue(Math.Round(Converter.RecalculateLeq(Leqs1.ToArray(), Leqs1.Count, 0, Leqs1.Count, false)[0], 1));
                                else
                                    value2 = ShowValue(0);

                                break;
                            case "Lavg1":
                            case "Lavg2":
                                List<float> Leqs2 = new List<float>();
                                // The data type's own integrator (CustomIntegrator1 for Lavg1,
                                // CustomIntegrator2 for Lavg2) is the reference. A null reference
                                // integrator, or any item that differs from it, makes the total "--".
                                bool lavg1 = exposureItems[0].DataType == "Lavg1";
                                Integrator customIntegrator2 = lavg1 ? exposureItems[0].Measurement.CustomIntegrator1 : exposureItems[0].Measurement.CustomIntegrator2;
                                foreach (var EI in exposureItems)
                                {
                                    if (customIntegrator2 != null && customIntegrator2.Equals(lavg1 ? EI.Measurement.CustomIntegrator1 : EI.Measurement.CustomIntegrator2))
                                    {
                                        var val = EI.Measurement.GetValue(exposureItems[0].DataType);
                                        if (val != null)
                                            Leqs2.Add(val.ToSingle());
                                    }
                                    else
                                        return "--";
                                }
                                if (Leqs2.Count > 0)
                                    value2 = ShowValue(Math.Round(Converter.RecalculateLeq(Leqs2.ToArray(), Leqs2.Count, 0, Leqs2.Count, false, customIntegrator2)[0], 1));
                                else
                                    value2 = ShowValue(0);

                                break;
                        }
                        // A data type other than the four handled leaves value2 empty, so the
                        // total cell is blank.
                        return value2;
                    }
                    else
                        return "";

                case "ExposureTotalType":
                    if (exposureItems != null && exposureItems.Length > 0)
                    {
                        string value3 = "";
                        // The first item's DataType picks the label for the total, and " (dB)" is
                        // appended in every case.
                        switch (exposureItems[0].DataType)
                        {
                            case "LAeq":
                            case "LAeq2":
                                // Because && binds tighter than ||, this reads as
                                // (Language.Culture is en-GB) or (current culture is en-GB). A
                                // null Language.Culture still lets the current culture decide.
                                if (Language.Culture != null && Language.Culture.Name == "en-GB" || System.Globalization.CultureInfo.CurrentCulture.Name == "en-GB")
                                {
                                    if (DailyExposure)
                                        value3 = Language.LEPd;
                                    else
                                        value3 = Language.LEPw;
                                }
                                else
                                {
                                    if (DailyExposure)
                                        value3 = "LEX," + (exposureItems[0].Maximum / (60 * 60)).ToString();
                                    else
                                        value3 = "LEX";
                                }
                                break;
                            case "Lavg1":
                            case "Lavg2":
                                // Lavg totals get the same "Total" label with the TWA name,
                                // whatever their integrator is.
                                value3 = Language.Total + " " + Language.TWA1;
                                break;
                        }

                        // An unhandled data type still returns " (dB)" with an empty label in
                        // front.
                        return value3 + " (dB)";
                    }
                    else
                        return "";

                case "MeasurementCount":
                    // Exposure items are counted when present, otherwise measurements; with
                    // neither, the result is an empty string rather than "0".
                    if (exposureItems != null && exposureItems.ToList().Count > 0)
                    {
                        return (exposureItems.ToList().Count).ToString();
                    }
                    else
                    {
                        if (measurements != null && measurements.Length > 0)
                        {
                            return (measurements.Count()).ToString();
                        }
                        else
                        {
                            return "";
                        }
                    }
  
                case "LAFMaxExceedenceCount":
                    // A present but empty exceedence list gives "0"; only a missing list gives an
                    // empty string.
                    if (exceedences != null)
                        return (exceedences.Count).ToString();
                    else
                        return "";


                case "ResetTime":
                    {
                        var value = measurement.GetValue("ResetTime");
                        if (value != null)
                        {
                            // The stored value is text in Converter.INTERNAL_CULTURE. It is parsed
                            // with that culture and written back in the current culture's general
                            // date format.
                            var time = DateTime.Parse(value.Value.ToString(), Converter.INTERNAL_CULTURE);
                            return time.ToString();
                        }
                        return "";
                    }

                case "ReaderLastFactoryCal":
                    {
                        var value2 = measurement.GetValue("ReaderLastFactoryCal");
                        if (value2 != null)
                        {
                            var time = DateTime.Parse(value2.Value.ToString(), Converter.INTERNAL_CULTURE);
                            // The factory calibration is parsed the same way as ResetTime, but
                            // only the date is shown.
                            return time.ToShortDateString();
                        }
                        return "";
                    }

                case "CombinedMarkerTitle":
                    // The heading "Total" is shown only when some of the time history's audio
                    // markers fall inside the measurement's start to end time.
                    var audioMarkers = measurement.GetTHAudioMarkers((GoldfishCore)core, false);
                    var reportMarkers = FilterMarkers(audioMarkers, measurement.StartTime, measurement.EndTime);

                    if (reportMarkers.Count > 0)
                        return Language.Total;
                    else
                        return "";
            }

            // For names no case matches, the single measurement's stored value is used. A
            // percentage is shown as the raw float text. Anything else is rounded to 3 decimals
            // and then shown in the "0.0#" format, so 65.456 becomes "65.46" and 65 becomes
            // "65.0".
            try
            {
                AcousticValue val = measurement.GetValue(source);
                string Res;
                if (val != null)
                {
                    if (val.Units == "%")
                        Res = val.ToSingle().ToString();
                    else
                        Res = ShowValue(Math.Round(val.ToSingle(), 3));
                    return Res;
                }
            }
            catch (NullReferenceException) { }
            catch(FormatException)
            {
                // A FormatException here means the stored value is not a number, so its own text
                // is returned instead. GetValue is called a second time to get it.
                string Res = measurement.GetValue(source).ToString();
                return Res;
            }
            // This is reached when the measurement has no such value or a NullReferenceException
            // occurred. The base then answers Notes, StartDate, EndDate, Now and ReportDate, and
            // gives an empty string for any other name.
            return base.SimpleValueLookup(source);
        }
    }
}
