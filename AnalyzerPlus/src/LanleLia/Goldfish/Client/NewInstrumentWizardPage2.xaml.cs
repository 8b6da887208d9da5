/*
 * Builds the language and regional settings page and keeps four fields of the shared wizard data
 * (language, date format, time format and quick setting) in step with its controls. A row of seven
 * flag images offers presets. Choosing one writes all four fields, then pushes them back into the
 * language combo and the date and time lists, whose own handlers each write a single field. On
 * load, data that exactly matches a preset selects that flag, and anything else is shown as a
 * custom choice with no flag selected.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LanleLia.Goldfish.Stream;
using LanleLia.Squid.Resources;
using Language = LanleLia.Squid.Languages.Language;
using InstrumentLanguage = LanleLia.Goldfish.Stream.Language;

namespace LanleLia.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for NewInstrumentWizardPage2.xaml
	/// </summary>
	public partial class NewInstrumentWizardPage2 : Page
	{
		NewInstrumentWizard.NIWizardData data;

		public NewInstrumentWizardPage2(NewInstrumentWizard.NIWizardData data)
		{
			InitializeComponent();

			this.data = data;

			// Populate listbox of language types
			PopulateLanguageList(new string[] { "gb", "fr", "de", "es", "us", "eu", "it" });

            // Add pulldown menu of additional language choices
            List<string> AdditionalLangList = new List<string>(Enum.GetNames(typeof(InstrumentLanguage)));

            // Items are the enum's member names, so the combo is selected by string and parsed
            // back by name in cmbLanguage_SelectionChanged.
            cmbLanguage.ItemsSource = AdditionalLangList;

			// Populate listbox of date types
            lstDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_DDMMYY_Stroke);
            // The order of the date entries must follow the DateFormat values, because the list
            // index is cast to and from the enum in both directions.
            lstDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_MMDDYY_Stroke);
            lstDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_DDMMYY_Dot);
            lstDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_DDMMYY_Hyphen);
            lstDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_YYMMDD_Hyphen);

			// Populate listbox of time types
            lstTimeFormat.Items.Add(LanleLia.Squid.Languages.Language.Time_HHMMSS_24);
            // Index 0 maps to TimeFormat value 0 and index 1 to value 1, so this order must stay
            // in line with the enum.
            lstTimeFormat.Items.Add(LanleLia.Squid.Languages.Language.Time_HHMMSS_12);

            this.Title = LanleLia.Squid.Languages.Language.LanguageAndRegionalSettings;
			lblDate.Text = LanleLia.Squid.Languages.Language.SelectDateFormat;
			lblTime.Text = LanleLia.Squid.Languages.Language.SelectTimeFormat;
			lblLanguage.Text = LanleLia.Squid.Languages.Language.SelectLanguage;
			lblFlag.Text = LanleLia.Squid.Languages.Language.SelectFlagToBegin;
			lblThenChoose.Text = LanleLia.Squid.Languages.Language.ThenChooseExactOptions;
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// Language selection
			if (data.lang == InstrumentLanguage.English && data.date == DateFormat.DDMMYY_Stroke && data.time == TimeFormat.HHMMSS_24 && data.quickset == QuickSetting.UK)
			{
				// The seven branches mirror the presets in lstLanguage_SelectionChanged, and all
				// four fields must match. For example, English with DDMMYY_Stroke and a 12-hour
				// clock matches no branch and is treated as custom.
				lstLanguage.SelectedIndex = 0;		// English (GB)
			}
			else if (data.lang == InstrumentLanguage.French && data.date == DateFormat.DDMMYY_Stroke && data.time == TimeFormat.HHMMSS_24 && data.quickset == QuickSetting.Europe)
			{
				lstLanguage.SelectedIndex = 1;		// French
			}
			else if (data.lang == InstrumentLanguage.German && data.date == DateFormat.YYMMDD_Hyphen && data.time == TimeFormat.HHMMSS_24 && data.quickset == QuickSetting.Europe)
			{
				lstLanguage.SelectedIndex = 2;		// German
			}
			else if (data.lang == InstrumentLanguage.Spanish && data.date == DateFormat.DDMMYY_Stroke && data.time == TimeFormat.HHMMSS_24 && data.quickset == QuickSetting.Europe)
			{
				lstLanguage.SelectedIndex = 3;		// Spanish
			}
			else if (data.lang == InstrumentLanguage.English && data.date == DateFormat.MMDDYY_Stroke && data.time == TimeFormat.HHMMSS_12 && data.quickset == QuickSetting.USA)
			{
				lstLanguage.SelectedIndex = 4;		// English (US)
			}
			else if (data.lang == InstrumentLanguage.English && data.date == DateFormat.DDMMYY_Stroke && data.time == TimeFormat.HHMMSS_24 && data.quickset == QuickSetting.Europe)
			{
				lstLanguage.SelectedIndex = 5;		// Europe (English)
			}
			else if (data.lang == InstrumentLanguage.Italian && data.date == DateFormat.DDMMYY_Stroke && data.time == TimeFormat.HHMMSS_24 && data.quickset == QuickSetting.Europe)
			{
				lstLanguage.SelectedIndex = 6;		// Italian
			}
			else
			{
				// Setting the index to -1 can raise lstLanguage_SelectionChanged, whose default
				// case overwrites all four fields with English, DDMMYY_Stroke, 24-hour and Europe.
				// The fields are therefore saved here and restored afterwards.
				InstrumentLanguage storedLang = data.lang;
				DateFormat storedDate = data.date;
				TimeFormat storedTime = data.time;
				QuickSetting storedQuickset = data.quickset;
				lstLanguage.SelectedIndex = -1;
				data.lang = storedLang;
				data.date = storedDate;
				data.time = storedTime;
				data.quickset = storedQuickset;
				// The custom values are shown directly in the combo and lists. These assignments
				// can raise the other handlers, which store the same values again.
				cmbLanguage.SelectedItem = data.lang.ToString();
				lstDateFormat.SelectedIndex = (int)data.date;
				lstTimeFormat.SelectedIndex = (int)data.time;
			}

			lstLanguage.Focus();
		}

		private void PopulateLanguageList(string[] lang)
		{
			// Each code becomes a 128-pixel flag image whose tooltip is the country name. List
			// position equals array position, so the array order gb, fr, de, es, us, eu, it fixes
			// the preset indexes used in Page_Loaded and lstLanguage_SelectionChanged.
			for (int i = 0; i < lang.Length; i++)
			{
				Image theImage = new Image();
				theImage.Width = 128.0;
				theImage.Margin = new Thickness(5);
				theImage.ToolTip = GetCountryName(lang[i]);
				theImage.Source = new BitmapImage(new Uri(ImageManager.GetPath(lang[i])));

				lstLanguage.Items.Add(theImage);
			}
		}

		private string GetCountryName(string lang)
		{
			// Unknown codes fall back to the code itself, so such a flag still gets a tooltip.
			switch (lang)
			{
				case "gb":
					return "United Kingdom";

				case "us":
					return "United States of America";

				case "fr":
					return "France";

				case "de":
					return "Germany";

				case "es":
					return "Spain";

				case "eu":
					return "European Union";

                case "it":
                    return "Italy";

				default:
					return lang;
			}
		}

		private void lstLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Index -1 (no flag selected) takes the default case, which sets English with the
			// Europe quick setting. Page_Loaded restores the fields after clearing the selection
			// for this reason.
			switch (lstLanguage.SelectedIndex)
			{
				case 0:
					data.lang = InstrumentLanguage.English;				// GB English
					data.date = DateFormat.DDMMYY_Stroke;
					data.time = TimeFormat.HHMMSS_24;
					data.quickset = QuickSetting.UK;
					break;

				case 1:
					data.lang = InstrumentLanguage.French;				// French
					data.date = DateFormat.DDMMYY_Stroke;
					data.time = TimeFormat.HHMMSS_24;
					data.quickset = QuickSetting.Europe;
					break;

				case 2:
					data.lang = InstrumentLanguage.German;				// German
					data.date = DateFormat.YYMMDD_Hyphen;
					data.time = TimeFormat.HHMMSS_24;
					data.quickset = QuickSetting.Europe;
					break;

				case 3:
					data.lang = InstrumentLanguage.Spanish;				// Spanish
					data.date = DateFormat.DDMMYY_Stroke;
					data.time = TimeFormat.HHMMSS_24;
					data.quickset = QuickSetting.Europe;
					break;

				case 4:
					data.lang = InstrumentLanguage.English;				// US English
					data.date = DateFormat.MMDDYY_Stroke;
					data.time = TimeFormat.HHMMSS_12;
					data.quickset = QuickSetting.USA;
					break;

				case 5:
					data.lang = InstrumentLanguage.English;				// EU English
					data.date = DateFormat.DDMMYY_Stroke;
					data.time = TimeFormat.HHMMSS_24;
					data.quickset = QuickSetting.Europe;
					break;

				case 6:
					data.lang = InstrumentLanguage.Italian;				// Italian
					data.date = DateFormat.DDMMYY_Stroke;
					data.time = TimeFormat.HHMMSS_24;
					data.quickset = QuickSetting.Europe;
					break;


				default:
					data.lang = InstrumentLanguage.English;
					data.date = DateFormat.DDMMYY_Stroke;
					data.time = TimeFormat.HHMMSS_24;
					data.quickset = QuickSetting.Europe;
					break;
			}

			// Pushing the preset into the other controls raises their handlers, which store the
			// same values again. The combo selection only changes when the enum name equals one of
			// its items.
			cmbLanguage.SelectedItem = data.lang.ToString();
			lstDateFormat.SelectedIndex = (int)data.date;
			lstTimeFormat.SelectedIndex = (int)data.time;
		}

		private void cmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The combo items are the enum names, so parsing by name recovers the exact member.
			data.lang = (InstrumentLanguage)Enum.Parse(typeof(InstrumentLanguage), cmbLanguage.SelectedItem.ToString());
		}

		private void lstDateFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Relies on list order matching the DateFormat values; for example, the fifth entry,
			// index 4, is stored as (DateFormat)4.
			data.date = (DateFormat)lstDateFormat.SelectedIndex;
		}

		private void lstTimeFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Same index-to-enum cast as the date list, using TimeFormat.
			data.time = (TimeFormat)lstTimeFormat.SelectedIndex;
		}
	}
}
