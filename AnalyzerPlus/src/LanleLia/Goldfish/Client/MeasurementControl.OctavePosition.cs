/*
 * Adds to the MeasurementControl user control a nested holder, ReportWizardData, whose public
 * boolean fields each switch one kind of report content on or off, and a private delegate type,
 * SetOctavePos, for a method that takes one double position and returns nothing.
 */
using System.Windows;
using System.Windows.Controls;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Data;
using LanleLia.Squid.Languages;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.Charting;
using LanleLia.Squid.Resources;
using NAudio.Wave;
using System.Windows.Threading;
using System.IO.Compression;
using System.Windows.Media.Animation;
using NAudio.Wave;
using LanleLia.Squid.Extra;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using Gibraltar;
using LanleLia.Squid.Database;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl : UserControl
    {
        public partial class ReportWizardData
        {
            /// <summary>
            /// As plain bool fields these all start false, so a new ReportWizardData enables
            /// nothing until a flag is set.
            /// </summary>
            public bool enableDayNight;
            public bool enableTotalMeasurements;
            public bool enableExtra1;
            public bool enableExtra2;
            public bool enableExtra3;
            public bool enableExtra4;

            public bool enableLField;
            public bool enableEField;
            public bool enableCustom1;
            public bool enableCustom2;

            public bool enableAudio;

            public bool enableIntegratingData;
        }

        /// <summary>
        /// Being private and nested, this delegate type can only be named from inside
        /// MeasurementControl.
        /// </summary>
        private delegate void SetOctavePos(double pos);
    }
}
