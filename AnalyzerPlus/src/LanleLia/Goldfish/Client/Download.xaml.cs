/*
 * Lets a user list the measurements stored on a connected sound level meter, pick some, tag them
 * with a person, place and project, and copy them into the local database. The window asks the
 * instrument for its list, and the core answers with StoreMeasurementCalled, which fills the grid
 * with GoldfishMeasurementDownload rows. A download click stores the measurement records and
 * requests their time history and, where needed, audio. It then waits for the core's
 * storing-complete event whose type matches downloadFinishType, after which DownloadFinished
 * tidies up. Instrument status messages and core storage status drive the progress bars and the
 * taskbar; a static field allows one such window at a time, and form choices are saved on close
 * and restored on the next opening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Resources;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using LanleLia.Squid;
using LanleLia.Goldfish;
using Microsoft.WindowsAPICodePack.Taskbar;
using LanleLia.Squid.Languages;

using Telerik.Windows.Data;

namespace LanleLia.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for Download.xaml
	/// </summary>
	public partial class Download : Window
	{
		/// <summary>
		/// One grid row per measurement on the meter, built in core_StoreMeasurementCalled; Id
		/// holds the meter's sequence number and is what links the row back to its Measurement
		/// record.
		/// </summary>
		public class GoldfishMeasurementDownload
		{
			private int id;
			private string name;
			private DateTime startTime;
			private DateTime endTime;
			private GoldfishMeasurementType type;
			private bool hasVoiceTag;
			private bool lowBattery;

			public int Id
			{
				get
				{
					return id;
				}

				set
				{
					id = value;
				}
			}

			/// <summary>
			/// Never returns null: an unset name reads as the empty string, which
			/// core_StoreMeasurementCalled treats as unnamed and replaces with a number.
			/// </summary>
			public string Name
			{
				get
				{
					if (name == null)
					{
						return "";
					}
					else
					{
						return name;
					}
				}

				set
				{
					name = value;
				}
			}

			public DateTime Date
			{
				get
				{
					return StartTime.Date;
				}
			}

			public TimeSpan TimeOfDay
			{
				get
				{
					return StartTime.TimeOfDay;
				}
			}

			/// <summary>
			/// Derived from the two times, e.g. a start of 10:00:00 and an end of 10:15:30 give
			/// 00:15:30.
			/// </summary>
			public TimeSpan Duration
			{
				get
				{
					return EndTime.Subtract(StartTime);
				}
			}

			public DateTime StartTime
			{
				get
				{
					return startTime;
				}

				set
				{
					startTime = value;
				}
			}

			public DateTime EndTime
			{
				get
				{
					return endTime;
				}

				set
				{
					endTime = value;
				}
			}

			public GoldfishMeasurementType Type
			{
				get
				{
					return type;
				}

				set
				{
					type = value;
				}
			}

			/// <summary>
			/// Label for the Type column: Octave and SOFT_TIMED_OCT share the _11Octave text,
			/// THIRD_OCTAVE uses _13Octave, and every other type, audio types included, falls to
			/// Broadband.
			/// </summary>
			public string TypeString
			{
				get
				{
					switch (this.Type)
					{
						case GoldfishMeasurementType.Octave:
						case GoldfishMeasurementType.SOFT_TIMED_OCT:
							return LanleLia.Squid.Languages.Language._11Octave;
						case GoldfishMeasurementType.THIRD_OCTAVE:
							return LanleLia.Squid.Languages.Language._13Octave;
						default:
							return LanleLia.Squid.Languages.Language.Broadband;
					}
				}
			}

			public bool HasVoiceTag
			{
				get
				{
					return hasVoiceTag;
				}

				set
				{
					hasVoiceTag = value;
				}
			}

			public bool LowBattery
			{
				get
				{
					return lowBattery;
				}

				set
				{
					lowBattery = value;
				}
			}

			/// <summary>
			/// Type is tested as a bit set, so any type carrying the Audio bit counts as having
			/// audio, whatever its other bits are.
			/// </summary>
			public bool HasAudio
			{
				get
				{
					return (this.Type & GoldfishMeasurementType.Audio) == GoldfishMeasurementType.Audio;
				}
			}

			/// <summary>
			/// Constant, so that when grouping on the "Group" member is switched on, every row
			/// lands in the same single group.
			/// </summary>
			public bool Group
			{
				get
				{
					return true;
				}
			}

			/// <summary>
			/// EndTime is left at its default value here.
			/// </summary>
			public GoldfishMeasurementDownload()
			{
				id = 0;
				Name = "";
				startTime = new DateTime();
				type = GoldfishMeasurementType.NONE;
				hasVoiceTag = false;
			}
		}

		/// <summary>
		/// Shared across all windows; ShowWindow opens a window only while this is null, and
		/// Window_Closing clears it, so at most one download window exists at a time.
		/// </summary>
		private static SLM currentInstrument;
		private GoldfishCore core;
		private SLM instrument;
		/// <summary>
		/// Raw records from core.CurrentDownload; btnDownload_Click finds the record behind each
		/// selected row by matching SequenceNum to the row's Id.
		/// </summary>
		private List<Measurement> measurements;
		/// <summary>
		/// Rows shown in the grid; downloaded rows are removed from it, and DownloadFinished closes
		/// the window once it is empty.
		/// </summary>
		private List<GoldfishMeasurementDownload> gmList;

		/// <summary>
		/// Rows to open in the main window after a download, filled only when chkOpen is ticked and
		/// cleared at the start of each download.
		/// </summary>
		private List<GoldfishMeasurementDownload> toOpen;
		private int toOpenGroup;

		/// <summary>
		/// Set by btnDownload_Click when any selected row has audio or a voice tag;
		/// core_StoreTimeHistoryCalled reads it to decide whether an audio request follows.
		/// </summary>
		private bool downloadingAudio = true;
		/// <summary>
		/// Storage type whose completion, reported through core_StoringComplete, ends the current
		/// download: "TimeHistory", "Audio" or "VoiceTag".
		/// </summary>
		private string downloadFinishType = "";

		Main mainWindow;
		bool initialised = false;

		/// <summary>
		/// True while the list is being fetched as well as while measurements download; a
		/// disconnect closes the window only when this is false.
		/// </summary>
		bool downloadInProgress = false;
		List<Measurement> selectedMeasurements = new List<Measurement>();
		/// <summary>
		/// Stays null until the first download click, which lets DownloadFinished skip the clean-up
		/// of selections when no download was started from this window.
		/// </summary>
		List<int> selectedMeasurementNumbers = null;

		private delegate void DownloadFinishedDelegate();

		/// <summary>
		/// Created only for USB2 connections; Window_Closing checks for null before stopping it.
		/// </summary>
		private System.Timers.Timer timerPreventAutoStart;

		private bool fetchingList;
		private int newGroupId;
		private bool downloadCancelled;

		private FormStateStore formState;

		/// <summary>
		/// Header texts are set by column index, so indexes 0 to 7 must follow the column order in
		/// the XAML. Every event subscribed here is removed in Window_Closing. Nothing is fetched
		/// here; initWindow starts the list request.
		/// </summary>
		public Download(Main mainWindow, GoldfishCore core, SLM instrument)
		{
			InitializeComponent();

			this.core = core;
			this.instrument = instrument;
			this.mainWindow = mainWindow;
			this.Title = LanleLia.Squid.Languages.Language.Download;
			this.radShowAll.Content = LanleLia.Squid.Languages.Language.ShowAllMeasurements;
			this.radShowNew.Content = LanleLia.Squid.Languages.Language.ShowNewMeasurements;
			this.btnRefresh.Content = LanleLia.Squid.Languages.Language.Refresh;
			this.chkOpen.Content = LanleLia.Squid.Languages.Language.OpenAfterDownload;
			this.btnSelectAll.Content = LanleLia.Squid.Languages.Language.SelectAll;
			this.btnDownload.Content = LanleLia.Squid.Languages.Language.Download;
			this.btnClose.Content = LanleLia.Squid.Languages.Language.Close;
			this.btnCancelDownload.Content = LanleLia.Squid.Languages.Language.Cancel;
			this.lblFetching.Content = LanleLia.Squid.Languages.Language.FetchingMeasurementList_;
			this.grpOrganise.Header = LanleLia.Squid.Languages.Language.OrganiseIntoCategories;
			this.lblPlace.Content = LanleLia.Squid.Languages.Language.Place;
			this.lblPerson.Content = LanleLia.Squid.Languages.Language.Person;
			this.lblProject.Content = LanleLia.Squid.Languages.Language.Project;
			this.btnCreatePerson.ToolTip = LanleLia.Squid.Languages.Language.CreatePerson;
			this.btnCreatePlace.ToolTip = LanleLia.Squid.Languages.Language.CreatePlace;
			this.btnCreateProject.ToolTip = LanleLia.Squid.Languages.Language.CreateProject;
			this.lstMeasurements.Columns[0].Header = LanleLia.Squid.Languages.Language.NumberOrName;
			this.lstMeasurements.Columns[1].Header = LanleLia.Squid.Languages.Language.Type;
			this.lstMeasurements.Columns[2].Header = LanleLia.Squid.Languages.Language.Date;
			this.lstMeasurements.Columns[3].Header = LanleLia.Squid.Languages.Language.Time;
			this.lstMeasurements.Columns[4].Header = LanleLia.Squid.Languages.Language.Duration;
			this.lstMeasurements.Columns[5].Header = LanleLia.Squid.Languages.Language.AudioNote;
			this.lstMeasurements.Columns[6].Header = LanleLia.Squid.Languages.Language.LowBattery;
			this.lstMeasurements.Columns[7].Header = LanleLia.Squid.Languages.Language.Audio;

			this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

			imgCreatePerson.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_people")));
			imgCreatePlace.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_places")));
			imgCreateProject.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_project")));


			toOpen = new List<GoldfishMeasurementDownload>();
			this.gmList = new List<GoldfishMeasurementDownload>();

			// The core's storage events carry both the reply to the list request and the progress
			// of a download.
			core.StoreMeasurementCalled += new EventHandler(core_StoreMeasurementCalled);
			core.StoreTimeHistoryCalled += new EventHandler(core_StoreTimeHistoryCalled);
			core.StoreAudioCalled += new EventHandler(core_StoreAudioCalled);
			core.StoreVoiceTagCalled += new EventHandler(core_StoreVoiceTagCalled);
			core.StoringComplete += new GoldfishCore.StoringCompleteHandler(core_StoringComplete);
			core.StorageStatusChangedEvent += new Core.StorageStatusChangedEventHandler(client_StorageStatusChangedEvent);

			instrument.StatusChanged += new LanleLia.Squid.Instrument.Instrument.StatusChangedEventHandler(instrument_StatusChanged);
			instrument.Disconnected += new EventHandler(instrument_Disconnected);

			// Stays disabled until lstMeasurements_SelectionChanged sees a selection.
			this.btnDownload.IsEnabled = false;

			// For USB2 meters a ResetAutoStart command is sent every 60000 ms, i.e. once a minute,
			// while the window is open, on top of the one sent in initWindow.
			if (instrument.ConnectionType == "USB2")
			{
				this.timerPreventAutoStart = new System.Timers.Timer(60000.0);
				this.timerPreventAutoStart.Elapsed += new System.Timers.ElapsedEventHandler(timerPreventAutoStart_Elapsed);
				this.timerPreventAutoStart.Start();
			}

			this.formState = new FormStateStore("Download", GoldfishCore.MAIN_PATH);
		}

		#region "Other Methods"

		/// <summary>
		/// Entry point: refuses to open while the meter needs a software update, while a firmware
		/// update runs, and while another download window is open. initWindow is called here
		/// directly and sets initialised, so Window_Loaded does not run it a second time.
		/// </summary>
		public static void ShowWindow(Main mainWindow, GoldfishCore core, SLM instrument)
		{
			if (!instrument.SoftwareUpdateRequired && !UpdateFirmware.UpdateInProgress)
			{
				if (currentInstrument == null)
				{
					currentInstrument = instrument;
					Download downloadWindow = new Download(mainWindow, core, instrument);
					downloadWindow.initWindow();
				}
			}
		}

		/// <summary>
		/// System.Timers.Timer raises this on a pool thread; stopping it during the command keeps a
		/// slow command from overlapping the next tick.
		/// </summary>
		void timerPreventAutoStart_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			timerPreventAutoStart.Stop();

			instrument.CustomCommand("ResetAutoStart");

			timerPreventAutoStart.Start();
		}

		/// <summary>
		/// Raised off the UI thread, so the check and Close run through the dispatcher. The window
		/// stays open while a list fetch or download is running.
		/// </summary>
		void instrument_Disconnected(object sender, EventArgs e)
		{
			this.Dispatcher.Invoke((Action)delegate
			{
				if (!downloadInProgress)
				{
					this.Close();
				}
			});
		}

		#endregion

		#region "Event Handlers"

		/// <summary>
		/// A status message ending in a percent sign carries progress as its last space-separated
		/// word: "Downloading 45%" gives "45%", the sign is dropped and 45 goes to the bar. A
		/// message with no space is parsed whole, and a word that does not parse leaves the bar as
		/// it was. Calls from other threads are re-run synchronously on the UI thread.
		/// </summary>
		private void instrument_StatusChanged(LanleLia.Squid.Instrument.Instrument sender)
		{
			if (!this.CheckAccess())
			{
				LanleLia.Squid.Instrument.Instrument.StatusChangedEventHandler inst = new LanleLia.Squid.Instrument.Instrument.StatusChangedEventHandler(instrument_StatusChanged);
				this.Dispatcher.Invoke(inst, sender);
			}
			else
			{
				// While the list is fetched only the fetching panel is updated; otherwise updates
				// go to the download panel if it is visible and are dropped if not.
				if (fetchingList && gridFetching.Visibility == Visibility.Visible)
				{
					string message = sender.StatusMessage;
					lblFetching.Content = message;
					if (message.EndsWith("%"))
					{
						try
						{
							string val = message.Substring(message.LastIndexOf(" ") + 1);                            
                            
                            float value = float.Parse(val.Remove(val.Length - 1));
                            proFecthing.IsIndeterminate = false;
                            proFecthing.Value = value;
						}
						catch (Exception) { }
					}
					else
					{
						this.proFecthing.IsIndeterminate = true;
					}
				}
				else if (gridProgress.Visibility == Visibility.Visible)
				{
					string message = sender.StatusMessage;
					lblDownload.Content = message;
					if (message.EndsWith("%"))
					{
						try
						{
							string val = message.Substring(message.LastIndexOf(" ") + 1);
                            float value = float.Parse(val.Remove(val.Length - 1));
                            proDownload.IsIndeterminate = false;
                            proDownload.Value = value;

                            if (TaskbarManager.IsPlatformSupported)
                            {
                                TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Normal);
                                // The taskbar takes whole numbers, so a value of 45.7 shows as 45
                                // of 100.
                                TaskbarManager.Instance.SetProgressValue((int)value, 100);
                            }
						}
						catch (Exception) { }
					}
					else if (message == LanleLia.Squid.Languages.Language.Done)
					{
						this.proDownload.IsIndeterminate = false;
						this.proDownload.Value = 100;
						if (TaskbarManager.IsPlatformSupported)
						{
							TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
						}
					}
					else if (message == LanleLia.Squid.Languages.Language.DownloadAborted)
					{
						this.proDownload.IsIndeterminate = false;
						this.proDownload.Value = 0;
						if (TaskbarManager.IsPlatformSupported)
						{
							TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
						}
					}
					else
					{
						this.proDownload.IsIndeterminate = true;
						if (TaskbarManager.IsPlatformSupported)
						{
							TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Indeterminate);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reply to ListMeasurements and ListMoreMeasurements: rebuilds the rows from
		/// core.CurrentDownload and then shows the window modally. An empty list instead closes the
		/// window and re-enables the instrument list. An InvalidOperationException raised anywhere
		/// in this block is swallowed.
		/// </summary>
		private void core_StoreMeasurementCalled(object sender, EventArgs e)
		{
            if (!this.CheckAccess())
            {
                EventHandler storeCmd = new EventHandler(core_StoreMeasurementCalled);
                this.Dispatcher.BeginInvoke(storeCmd, sender, e);
            }
            else
            {
                try
                {
                    measurements = core.CurrentDownload;

                    gmList.Clear();
                    lstMeasurements.GroupDescriptors.Clear();

                    bool groupAdded = false;

                    if (measurements.Count == 0)
                    {
                        this.mainWindow.lstInstruments.IsEnabled = true;
                        this.Close();
                    }
                    else
                    {
                        foreach (Measurement m in measurements)
                        {
                            // Such a record is not a real measurement; it only switches on
                            // grouping below and gets no row.
                            if (m.TableName == "FakeMoreMeasurement")
                            {
                                groupAdded = true;
                            }
                            else
                            {
                                GoldfishMeasurementDownload gm = new GoldfishMeasurementDownload();
                                gm.Id = (int)m.GetMeasurementValue("SequenceNum");
                                gm.StartTime = (DateTime)m.GetMeasurementValue("StartTime");
                                gm.EndTime = (DateTime)m.GetMeasurementValue("EndTime");
                                // Low battery is flagged when the record's ParameterData contains
                                // the text LowBattery.
                                gm.LowBattery = m.ParameterData.Contains("LowBattery");

                                if (m.GetMeasurementValue("Name") != null)
                                {
                                    gm.Name = m.GetMeasurementValue("Name").ToString();
                                }



                                // A type ending in "VT" marks a voice tag: e.g. "XVT" becomes "X",
                                // is written back to the record so storage sees the plain type,
                                // and the row gets HasVoiceTag. The remaining text must name a
                                // GoldfishMeasurementType member for Enum.Parse.
                                string type = (string)m.GetMeasurementValue("Type");
                                if (type.EndsWith("VT"))
                                {
                                    type = type.Remove(type.Length - 2);
                                    m.SetMeasurementValue("Type", type);
                                    gm.HasVoiceTag = true;
                                }
                                gm.Type = (GoldfishMeasurementType)Enum.Parse(typeof(GoldfishMeasurementType), type);

                                this.gmList.Add(gm);
                            }
                        }

                        // RC:110 rows are ordered by sequence number, all others by start time;
                        // this order sets the numbers given to unnamed rows below.
                        if (((LanleLia.Squid.Instrument.Instrument)instrument).Type != "RC:110")
                        {
                            this.gmList.Sort((GoldfishMeasurementDownload meas1, GoldfishMeasurementDownload meas2) =>
                            {
                                return meas1.StartTime.CompareTo(meas2.StartTime);
                            });
                        }
                        else
                        {
                            this.gmList.Sort((GoldfishMeasurementDownload meas1, GoldfishMeasurementDownload meas2) =>
                            {
                                return meas1.Id.CompareTo(meas2.Id);
                            }); 
                        }

                        // Unnamed rows are named by their 1-based position after sorting; num
                        // grows for every row, so named rows still use up a number, e.g. rows "A",
                        // unnamed, unnamed become "A", "2", "3".
                        int num = 1;
                        foreach (GoldfishMeasurementDownload gm in gmList)
                        {
                            if (gm.Name == null || gm.Name.Length == 0)
                            {
                                gm.Name = num.ToString();
                            }
                            num++;
                        }

                        this.lstMeasurements.ItemsSource = gmList;
                        this.lstMeasurements.Rebind();



                        // Fetching is over, so both flags drop back and a disconnect may close the
                        // window again.
                        gridFetching.Visibility = Visibility.Hidden;
                        downloadInProgress = false;
                        fetchingList = false;

                        if (groupAdded)
                        {
                            lstMeasurements.GroupDescriptors.Add(new GroupDescriptor() { Member = "Group" });
                        }

                        this.mainWindow.lstInstruments.IsEnabled = true;

                        // ShowDialog blocks this handler until the window closes.
                        this.Owner = Application.Current.MainWindow;
                        this.ShowInTaskbar = false;
                        ShowDialog();
                    }
                }
                catch (InvalidOperationException)
                { }
            }

		}

		/// <summary>
		/// Once audio storing is reported, its completion is the one that ends the download.
		/// </summary>
		private void core_StoreAudioCalled(object sender, EventArgs e)
		{
			downloadFinishType = "Audio";
		}

		private void core_StoreVoiceTagCalled(object sender, EventArgs e)
		{
			downloadFinishType = "VoiceTag";
		}

		/// <summary>
		/// The instrument reference is swapped for the current object in ConnectedInstrumentsList
		/// with the same serial number, and the status and disconnect handlers move across with it.
		/// Then, when audio is needed and the meter is not an RC:110, audio is requested for the
		/// same sequence numbers and the download now ends on audio completion.
		/// </summary>
		private void core_StoreTimeHistoryCalled(object sender, EventArgs e)
		{
			foreach (SLM i in core.ConnectedInstrumentsList)
			{
				if (i.SerialNumber == instrument.SerialNumber)
				{
					instrument.StatusChanged -= new LanleLia.Squid.Instrument.Instrument.StatusChangedEventHandler(instrument_StatusChanged);
					instrument.Disconnected -= new EventHandler(instrument_Disconnected);
					instrument = i;
					instrument.StatusChanged += new LanleLia.Squid.Instrument.Instrument.StatusChangedEventHandler(instrument_StatusChanged);
					instrument.Disconnected += new EventHandler(instrument_Disconnected);
					break;
				}
			}

			if (this.downloadingAudio && ((LanleLia.Squid.Instrument.Instrument)instrument).Type != "RC:110")
			{
				// Relies on selectedMeasurementNumbers having been filled by btnDownload_Click.
				instrument.GetMeasurements(selectedMeasurementNumbers.ToArray(), "Audio");
				downloadFinishType = "Audio";
			}
			else
			{
				downloadFinishType = "TimeHistory";
			}
		}

		/// <summary>
		/// A completion of any other type is ignored unless the download was cancelled.
		/// </summary>
		private void core_StoringComplete(String type)
		{

			if (type == downloadFinishType || downloadCancelled)
			{
				DownloadFinished();
			}
		}

		/// <summary>
		/// An empty status hides the store progress; otherwise the text is shortened and shown, and
		/// a progress of -1 means the amount is unknown.
		/// </summary>
		private void client_StorageStatusChangedEvent(String status, int progress)
		{

			if (!this.CheckAccess())
			{
				Core.StorageStatusChangedEventHandler inst = new Core.StorageStatusChangedEventHandler(client_StorageStatusChangedEvent);
				this.Dispatcher.Invoke(inst, status, progress);
			}
			else
			{
				if (status == "")
				{
					proStore.Visibility = Visibility.Hidden;
					viewStore.Visibility = Visibility.Hidden;
				}
				else
				{
					proStore.Visibility = Visibility.Visible;
					viewStore.Visibility = Visibility.Visible;


					// Only one of the two replacements is made per message; the Environment text
					// is removed outright.
					if (status.Contains(LanleLia.Squid.Languages.Language.Environment))
					{
						status = status.Replace(LanleLia.Squid.Languages.Language.Environment, "");
					}
					else if (status.Contains("THAudioMarker"))
					{

						status = status.Replace("THAudioMarker", "Marker");
					}


					lblStore.Content = status;

					if (progress == -1)
					{
						proStore.IsIndeterminate = true;
					}
					else
					{
						proStore.IsIndeterminate = false;
						proStore.Value = progress;
					}
				}
			}
		}

		/// <summary>
		/// Runs on the thread that raised the storing-complete event; UI work goes through
		/// Dispatcher.Invoke, while the database step runs on the calling thread. Steps: show a
		/// storing message, link the new measurements to a group if newGroupId is set, then reset
		/// state, refresh the main tree, open queued measurements and close the window when no rows
		/// remain.
		/// </summary>
		private void DownloadFinished()
		{
			this.Dispatcher.Invoke((Action)delegate { lblDownload.Content = String.Format(LanleLia.Squid.Languages.Language.StoringMeasurements, ""); proDownload.IsIndeterminate = true; });

			// Zero means no group; btnDownload_Click and this method both reset it to zero.
			if (newGroupId != 0)
			{
				DBConnection con = this.core.MainDatabase;
				try
				{
					con.Open();

					// Measurement ids already linked to the group, used so the same link is not
					// inserted twice.
					List<int> measurements = new List<int>();

					DBCommand comm = new DBCommand();
					comm.CommandText = "SELECT Measurement FROM GroupLink WHERE GroupID = @Group";
					comm.AddParameter("@Group", newGroupId);

					DBReader reader = con.ExecuteReader(comm);

					while (reader.Read())
					{
						measurements.Add(reader.GetInt(0));
					}
					reader.Close();
					reader.Dispose();

					// Zero ids are skipped, e.g. values {12, 0, 15} with 15 already linked insert
					// only 12.
					foreach (int i in core.CurrentDownloadIdList.Values)
					{
						if (i != 0 && !measurements.Contains(i))
						{
							comm = new DBCommand();
							comm.CommandText = "INSERT INTO GroupLink (GroupID, Measurement) VALUES (@Group, @ID)";
							comm.AddParameter("@Group", newGroupId);
							comm.AddParameter("@ID", i);

							con.Execute(comm);
						}
					}
				}
				catch (DBException)
				{
				}
				finally
				{
					// The connection is closed and disposed whatever happened; a DBException only
					// skips the remaining links.
					con.Close();
					con.Dispose();
				}
			}


			this.Dispatcher.Invoke((Action)delegate
			{
				downloadInProgress = false;
				mainWindow.lstInstruments.IsEnabled = true;

				// Null means no download was started here, so there is nothing to reset or open.
				if (selectedMeasurementNumbers != null)
				{
					this.selectedMeasurements.Clear();
					this.selectedMeasurementNumbers.Clear();
					newGroupId = 0;


					mainWindow.UpdateTreeView();


					// Measurements open only when toOpenGroup is not positive and at most 20 were
					// queued; with 21 ticked rows none open. Each is looked up by serial number
					// and start time.
					if (toOpenGroup <= 0 && toOpen.Count <= 20)
					{
						foreach (GoldfishMeasurementDownload m in toOpen)
						{
							mainWindow.OpenMeasurement(this.instrument.SerialNumber, m.StartTime);
						}
					}


					this.gridProgress.Visibility = Visibility.Hidden;
					if (TaskbarManager.IsPlatformSupported)
					{
						TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
					}
				}

				// All rows have been downloaded, so the window has nothing left to offer.
				if (gmList.Count <= 0)
				{
					Close();
				}
			});
		}

		/// <summary>
		/// Close button handler; the clean-up runs in Window_Closing.
		/// </summary>
		private void button2_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
		#endregion

		/// <summary>
		/// Fills the category lists with a blank first entry, sets column visibility by meter type,
		/// restores saved choices, then shows the window and requests the list. downloadInProgress
		/// and fetchingList are set before the request, so the reply handler and status updates
		/// find the fetching state.
		/// </summary>
		private void initWindow()
		{
			this.cmbPerson.ItemsSource = GetList(core.People, Person.BLANK);
			this.cmbPlace.ItemsSource = GetList(core.Places, Place.BLANK);
			this.cmbProject.ItemsSource = GetList(core.Projects, Project.BLANK);

			this.gridProgress.Visibility = Visibility.Hidden;

			if (instrument.ConnectionType == "USB2")
			{
				instrument.CustomCommand("ResetAutoStart");
			}
			// CR:800C hides the audio note and low battery columns and shows Type; RC:110 hides
			// the same two columns.
			if (instrument.Type == "CR:800C")
			{
				lstMeasurements.Columns[1].IsVisible = true;
				lstMeasurements.Columns[5].IsVisible = false;
				lstMeasurements.Columns[6].IsVisible = false;
			}
			else if (instrument.Type == "RC:110")
			{
				lstMeasurements.Columns[5].IsVisible = false;
				lstMeasurements.Columns[6].IsVisible = false;

			}

			// Saved person, place and project are matched by ToString against the core lists; an
			// unmatched value leaves that combo unselected. A stored OpenAfter that fails to parse
			// is ignored.
			formState.Load();
			if (formState.State.ContainsKey("OpenAfter"))
			{
				try
				{
					this.chkOpen.IsChecked = Boolean.Parse(formState.State["OpenAfter"]);
				}
				catch (ArgumentException) { }
				catch (FormatException) { }
			}
			if (formState.State.ContainsKey("Person"))
			{
				string person = formState.State["Person"];
				foreach (Person p in core.People)
				{
					if (p.ToString() == person)
					{
						cmbPerson.SelectedItem = p;
						break;
					}
				}
			}
			if (formState.State.ContainsKey("Place"))
			{
				string place = formState.State["Place"];
				foreach (Place p in core.Places)
				{
					if (p.ToString() == place)
					{
						cmbPlace.SelectedItem = p;
						break;
					}
				}
			}
			if (formState.State.ContainsKey("Project"))
			{
				string project = formState.State["Project"];
				foreach (Project p in core.Projects)
				{
					if (p.ToString() == project)
					{
						cmbProject.SelectedItem = p;
						break;
					}
				}
			}

			this.downloadInProgress = true;
			this.fetchingList = true;
			initialised = true;
			// The main instrument list stays disabled until the list arrives or a download
			// finishes.
			this.mainWindow.lstInstruments.IsEnabled = false;
			Show();
			instrument.ListMeasurements();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (!initialised)
			{
				initWindow();
			}
		}

		/// <summary>
		/// Returns a new list with toAdd first, so each combo shows the blank entry ahead of the
		/// real items; e.g. [A, B] with BLANK gives [BLANK, A, B].
		/// </summary>
		private List<object> GetList(IList<object> list, object toAdd)
		{
			List<object> rtn = new List<object>();
			rtn.Add(toAdd);
			rtn.AddRange(list);
			return rtn;
		}

		/// <summary>
		/// After the dialog closes the list is rebuilt and the dialog's Place value is selected.
		/// </summary>
		private void btnCreatePlace_Click(object sender, RoutedEventArgs e)
		{
			EditPlace newPlace = new EditPlace(core);
			newPlace.ShowDialog();
			this.cmbPlace.ItemsSource = GetList(core.Places, Place.BLANK);
			cmbPlace.SelectedItem = newPlace.Place;
		}

		private void btnCreateProject_Click(object sender, RoutedEventArgs e)
		{
			EditProject newProject = new EditProject(core);
			newProject.ShowDialog();
			this.cmbProject.ItemsSource = GetList(core.Projects, Project.BLANK);
			cmbProject.SelectedItem = newProject.Project;
		}

		private void btnCreatePerson_Click(object sender, RoutedEventArgs e)
		{
			EditPerson newPerson = new EditPerson(core);
			newPerson.ShowDialog();
			this.cmbPerson.ItemsSource = GetList(core.People, Person.BLANK);
			cmbPerson.SelectedItem = newPerson.Person;
		}

		/// <summary>
		/// Hides the toolbar's overflow area by name from its template; if the template has no part
		/// called OverflowGrid nothing changes.
		/// </summary>
		private void ToolBar_Loaded(object sender, RoutedEventArgs e)
		{
			ToolBar toolBar = sender as ToolBar;
			FrameworkElement mainPanelBorder = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
			if (mainPanelBorder != null)
			{
				mainPanelBorder.Visibility = Visibility.Collapsed;
			}
		}

		private void btnSelectAll_Click(object sender, RoutedEventArgs e)
		{
			this.lstMeasurements.SelectAll();
		}

		/// <summary>
		/// Also called from a double-click with null arguments, using doubleClickMeasurement when
		/// nothing is selected; selected rows take precedence over the double-clicked row. It
		/// builds the list of records, tags them with categories and calibrations, hands them to
		/// core.StoreMeasurementsNow, asks the meter for their time history, and removes their rows
		/// from the grid.
		/// </summary>
		private void btnDownload_Click(object sender, RoutedEventArgs e)
		{
			if (lstMeasurements.SelectedItems.Count == 0 && doubleClickMeasurement == null)
			{
				return;
			}

			// Swaps to the current instrument object with the same serial number, moving both
			// handlers.
			foreach (SLM i in core.ConnectedInstrumentsList)
			{
				if (i.SerialNumber == instrument.SerialNumber)
				{
					instrument.StatusChanged -= new LanleLia.Squid.Instrument.Instrument.StatusChangedEventHandler(instrument_StatusChanged);
					instrument.Disconnected -= new EventHandler(instrument_Disconnected);
					instrument = i;
					instrument.StatusChanged += new LanleLia.Squid.Instrument.Instrument.StatusChangedEventHandler(instrument_StatusChanged);
					instrument.Disconnected += new EventHandler(instrument_Disconnected);
					break;
				}
			}

			downloadInProgress = true;

			gridProgress.Visibility = Visibility.Visible;
			downloadCancelled = false;

			btnCancelDownload.Content = LanleLia.Squid.Languages.Language.Cancel;
			btnCancelDownload.IsEnabled = true;

			lblDownload.Content = String.Format(LanleLia.Squid.Languages.Language.StoringMeasurements, "");
			proDownload.IsIndeterminate = true;

			selectedMeasurements = new List<Measurement>();
			selectedMeasurementNumbers = new List<int>();
			downloadingAudio = false;


			// A row whose record cannot be found by sequence number is skipped and not downloaded.
			if (lstMeasurements.SelectedItems.Count > 0)
			{
				foreach (GoldfishMeasurementDownload item in lstMeasurements.SelectedItems)
				{
					Measurement m = measurements.Find((Measurement m1) =>
					{
						return ((int?)m1.GetMeasurementValue("SequenceNum")) == item.Id;
					});

					if (m != null)
					{
						// Carries the grid's generated name, e.g. "2", onto a record that had
						// none.
						if (m.GetMeasurementValue("Name") == null)
						{
							m.AddMeasurementValue("Name", item.Name);
						}

						this.selectedMeasurements.Add(m);
						this.selectedMeasurementNumbers.Add(item.Id);

						if ((item.Type & GoldfishMeasurementType.Audio) == GoldfishMeasurementType.Audio || item.HasVoiceTag)
						{
							downloadingAudio = true;
						}
					}
				}
			}
			else if (doubleClickMeasurement != null)
			{
				Measurement m = measurements.Find((Measurement m1) =>
				{
					return ((int?)m1.GetMeasurementValue("SequenceNum")) == doubleClickMeasurement.Id;
				});

				if (m != null)
				{
					if (m.GetMeasurementValue("Name") == null)
					{
						m.AddMeasurementValue("Name", doubleClickMeasurement.Name);
					}

					this.selectedMeasurements.Add(m);
					this.selectedMeasurementNumbers.Add(doubleClickMeasurement.Id);

					if ((doubleClickMeasurement.Type & GoldfishMeasurementType.Audio) == GoldfishMeasurementType.Audio || doubleClickMeasurement.HasVoiceTag)
					{
						downloadingAudio = true;
					}
				}

				doubleClickMeasurement = null;
			}

			// Cleared so DownloadFinished links nothing to a group for this download.
			newGroupId = 0;

			// A chosen category is written to every selected record; the blank entry means none.
			if (cmbPlace.SelectedItem != null && cmbPlace.SelectedItem != Place.BLANK)
			{
				foreach (Measurement m in this.selectedMeasurements)
				{
					m.AddMeasurementValue("Place", ((Place)cmbPlace.SelectedItem).Id);
				}
			}

			if (cmbPerson.SelectedItem != null && cmbPerson.SelectedItem != Person.BLANK)
			{
				foreach (Measurement m in this.selectedMeasurements)
				{
					m.AddMeasurementValue("Person", ((Person)cmbPerson.SelectedItem).Id);
				}
			}

			if (cmbProject.SelectedItem != null && cmbProject.SelectedItem != Project.BLANK)
			{
				foreach (Measurement m in this.selectedMeasurements)
				{
					m.AddMeasurementValue("Project", ((Project)cmbProject.SelectedItem).Id);
				}
			}


			// Finds the date span of the selection so calibrations load from two days before the
			// earliest start date to two days after the latest end date; e.g. starts on the 10th
			// and ends on the 12th load calibrations from the 8th to the 14th. Dates are cut to
			// midnight.
			DateTime start = DateTime.MaxValue;
			DateTime end = DateTime.MinValue;

			foreach (Measurement m in this.selectedMeasurements)
			{
				DateTime measStart = (DateTime)m.GetMeasurementValue("StartTime");
				DateTime measEnd = (DateTime)m.GetMeasurementValue("EndTime");

				if (measStart < start)
					start = measStart.Date;
				if (measEnd > end)
					end = measEnd.Date;
			}

			Calibration[] calibrationListArray = core.LoadCalibrations(start.AddDays(-2), end.AddDays(2));
			List<Calibration> calibrationList = new List<Calibration>();
			calibrationList.AddRange(calibrationListArray);
			// Sorted by time so the search below can look at the next calibration in the list.
			calibrationList.Sort((Calibration a, Calibration b) => { return a.Time.CompareTo(b.Time); });
            
			foreach (Measurement m in this.selectedMeasurements)
			{
				// Apply person from instrument to measurement if measurement doesnt have person set.
				if (GetPersonFromInstrument() != null)
				{
					if (cmbPerson.SelectedItem == null || cmbPerson.SelectedItem == Person.BLANK)
					{
						m.AddMeasurementValue("Person", GetPersonFromInstrument().Id);
					}
				}
				// Apply place from instrument to measurement if measurement doesnt have place set.
				if (GetPlaceFromInstrument() != null)
				{
					if (cmbPlace.SelectedItem == null || cmbPlace.SelectedItem == Place.BLANK)
					{
						m.AddMeasurementValue("Place", GetPlaceFromInstrument().Id);
					}
				}
				// Apply project from instrument to measurement if measurement doesnt have project set.
				if (GetProjectFromInstrument() != null)
				{
					if (cmbProject.SelectedItem == null || cmbProject.SelectedItem == Project.BLANK)
					{
						m.AddMeasurementValue("Project", GetProjectFromInstrument().Id);
					}
				}

				// A record without a CalibrationBefore date, or with a value that is not a date,
				// keeps the default DateTime and is left unchanged.
				DateTime before = new DateTime();
				DateTime end2 = new DateTime();
				try
				{
					before = (DateTime)m.GetMeasurementValue("CalibrationBefore");
					end2 = (DateTime)m.GetMeasurementValue("EndTime");
				}
				catch (InvalidCastException) { }
				catch (NullReferenceException) { }

				// CalibrationBefore holds a time at this point and is replaced below by a
				// calibration id or null.
				if (before != new DateTime())
				{
					Calibration cbefore = null;
					Calibration cafter = null;

					int loopPos = -1;

					// Only calibrations of this instrument count. Before one is chosen, a
					// calibration exactly at the recorded time is taken, and one within the hour
					// before it is taken when the next calibration in the list, of any instrument,
					// lies at least as far after the recorded time, or when it is the last in the
					// list. E.g. recorded 10:00, calibration 09:30, next at 10:40: 40 min against
					// 30 min, so 09:30 is chosen; a next one at 10:20 rejects it. After a choice
					// the loop stops at the next calibration of this instrument, taking it as the
					// after calibration only when it is later than the measurement end.
					foreach (Calibration c in calibrationList)
					{
						loopPos++;

						TimeSpan diff = before - c.Time;
						if (c.Instrument == instrument.SerialNumber)
						{
							if (cbefore != null)
							{
								if (end2 < c.Time.AddHours(1) && end2 < c.Time)
								{
									cafter = c;
								}
								break;
							}
							else
							{
								if (c.Time == before)
								{
									cbefore = c;
								}

								if (before.AddHours(-1) < c.Time && before > c.Time)
								{
									try
									{
										if ((calibrationList[loopPos + 1].Time - before) >= diff)
										{
											cbefore = c;
										}
									}
									catch (ArgumentOutOfRangeException)
									{
										cbefore = c;
									}
								}
							}
						}
					}

					// With no match the value is set to null, so a time never stays in this field.
					if (cbefore != null)
					{
						m.SetMeasurementValue("CalibrationBefore", cbefore.Id);
					}
					else
					{
						m.SetMeasurementValue("CalibrationBefore", null);
					}

					if (cafter != null)
					{
						m.AddMeasurementValue("CalibrationAfter", cafter.Id);
					}
				}
			}

			// The records are stored before their time history is requested; downloadFinishType
			// starts at TimeHistory and may move to Audio in core_StoreTimeHistoryCalled.
			core.StoreMeasurementsNow(this.selectedMeasurements.ToArray());

			instrument.GetMeasurements(this.selectedMeasurementNumbers.ToArray(), "TimeHistory");
			this.downloadFinishType = "TimeHistory";

			toOpen.Clear();
			toOpenGroup = 0;
			// The open queue is taken from gmList before the downloaded rows are removed from it
			// just below.
			if (chkOpen.IsChecked.Value)
			{
				foreach (GoldfishMeasurementDownload m in gmList)
				{
					if (selectedMeasurementNumbers.Contains(m.Id))
						toOpen.Add(m);
				}
			}

			// Downloaded rows leave the grid at once, before storing finishes.
			foreach (int mId in selectedMeasurementNumbers)
			{
				gmList.RemoveAll((GoldfishMeasurementDownload m) =>
				{
					return m.Id == mId;
				});
			}

			this.lstMeasurements.Rebind();
		}

		/// <summary>
		/// Undoes every subscription made in the constructor and by instrument swaps, frees the
		/// single-window slot and saves the form state. The state is cleared first so keys from the
		/// last load are not carried over.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (timerPreventAutoStart != null)
			{
				this.timerPreventAutoStart.Stop();
				this.timerPreventAutoStart.Elapsed -= new System.Timers.ElapsedEventHandler(timerPreventAutoStart_Elapsed);
			}

			core.StoreMeasurementCalled -= new EventHandler(core_StoreMeasurementCalled);
			core.StoreTimeHistoryCalled -= new EventHandler(core_StoreTimeHistoryCalled);
			core.StoreAudioCalled -= new EventHandler(core_StoreAudioCalled);
			core.StoreVoiceTagCalled -= new EventHandler(core_StoreVoiceTagCalled);
			core.StoringComplete -= new GoldfishCore.StoringCompleteHandler(core_StoringComplete);
			core.StorageStatusChangedEvent -= new Core.StorageStatusChangedEventHandler(client_StorageStatusChangedEvent);

			instrument.StatusChanged -= new LanleLia.Squid.Instrument.Instrument.StatusChangedEventHandler(instrument_StatusChanged);
			instrument.Disconnected -= new EventHandler(instrument_Disconnected);

			if (TaskbarManager.IsPlatformSupported)
			{
				TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
			}

			// Lets ShowWindow open a window again.
			currentInstrument = null;

			formState.State.Clear();
			formState.State.Add("OpenAfter", chkOpen.IsChecked.Value.ToString());
			if (cmbPerson.SelectedItem != null)
			{
				formState.State.Add("Person", cmbPerson.SelectedItem.ToString());
			}
			if (cmbPlace.SelectedItem != null)
			{
				formState.State.Add("Place", cmbPlace.SelectedItem.ToString());
			}
			if (cmbProject.SelectedItem != null)
			{
				formState.State.Add("Project", cmbProject.SelectedItem.ToString());
			}
			formState.Save();
		}

		/// <summary>
		/// Asks the meter to stop; the button stays disabled, showing the cancelling text, until
		/// the next download resets it.
		/// </summary>
		private void btnCancelDownload_Click(object sender, RoutedEventArgs e)
		{
			this.instrument.CancelCommand();
			// This flag is reset when the next download starts, so until then every storing-complete
			// event in this window is treated as finishing a download.
			this.downloadCancelled = true;

			btnCancelDownload.Content = LanleLia.Squid.Languages.Language.Cancelling;
			btnCancelDownload.IsEnabled = false;
		}

		/// <summary>
		/// Double-clicks download without a selection, so this only governs the button.
		/// </summary>
		private void lstMeasurements_SelectionChanged(object sender, SelectionChangeEventArgs e)
		{
			this.btnDownload.IsEnabled = this.lstMeasurements.SelectedItems.Count != 0;
		}

		/// <summary>
		/// Refresh: empties the grid, shows the fetching panel and asks for the longer list; the
		/// reply arrives again through core_StoreMeasurementCalled.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			this.lstMeasurements.GroupDescriptors.Clear();

			gridFetching.Visibility = Visibility.Visible;

			gmList.Clear();
			this.lstMeasurements.Rebind();


			downloadInProgress = true;
			fetchingList = true;

			instrument.ListMoreMeasurements();
		}

		/// <summary>
		/// This returns null when the meter has no current person or does not support one, and when
		/// no person of that name exists or could be created.
		/// </summary>
		private Person GetPersonFromInstrument()
		{
			Person p = new Person();
			bool personFound = false;
			try
			{
				// An empty current person stops here; a meter that raises NotImplementedException
				// for this property also yields null.
				if (instrument.CurrentPerson == "")
				{
					return null;
				}

				// Names are compared with FirstNames exactly, case included; the searched list
				// also holds the blank entry.
				foreach (object o in GetList(core.People, Person.BLANK))
				{
					p = (Person)o;
					if (p.FirstNames == instrument.CurrentPerson)
					{
						personFound = true;
						break;
					}
				}

				if (!personFound && instrument.CurrentPerson != "")
				{
					// An EditPerson is built with the meter's name and the list searched again;
					// the result depends on core.People holding a match afterwards.
					EditPerson personWin = new EditPerson(core, instrument.CurrentPerson);
					foreach (object o in GetList(core.People, Person.BLANK))
					{
						p = (Person)o;
						if (p.FirstNames == instrument.CurrentPerson)
						{
							personFound = true;
							break;
						}
					}
				}
			}
			catch (NotImplementedException)
			{
				return null;
			}

			return personFound ? p : null;
		}

		/// <summary>
		/// Same steps as GetPersonFromInstrument for places, matching on Name: null for an empty
		/// meter value, for NotImplementedException, or when no place of that name is found even
		/// after building an EditPlace with it.
		/// </summary>
		private Place GetPlaceFromInstrument()
		{
			Place p = new Place();
			bool placeFound = false;

			try
			{
				if (instrument.CurrentPlace == "")
				{
					return null;
				}

				foreach (object o in GetList(core.Places, Place.BLANK))
				{
					p = (Place)o;
					if (p.Name == instrument.CurrentPlace)
					{
						placeFound = true;
						break;
					}
				}

				if (!placeFound && instrument.CurrentPlace != "")
				{
					EditPlace placeWin = new EditPlace(core, instrument.CurrentPlace);
					foreach (object o in GetList(core.Places, Place.BLANK))
					{
						p = (Place)o;
						if (p.Name == instrument.CurrentPlace)
						{
							placeFound = true;
							break;
						}
					}
				}
			}
			catch (NotImplementedException)
			{
				return null;
			}

			return placeFound ? p : null;
		}

		/// <summary>
		/// Same steps for projects, matching on Name; the flag named placeFound tracks a project
		/// match here.
		/// </summary>
		private Project GetProjectFromInstrument()
		{
			Project p = new Project();
			bool placeFound = false;

			try
			{
				if (instrument.CurrentProject == "")
				{
					return null;
				}

				foreach (object o in GetList(core.Projects, Project.BLANK))
				{
					p = (Project)o;
					if (p.Name == instrument.CurrentProject)
					{
						placeFound = true;
						break;
					}
				}

				if (!placeFound && instrument.CurrentProject != "")
				{
					EditProject placeWin = new EditProject(core, instrument.CurrentProject);
					foreach (object o in GetList(core.Projects, Project.BLANK))
					{
						p = (Project)o;
						if (p.Name == instrument.CurrentProject)
						{
							placeFound = true;
							break;
						}
					}
				}
			}
			catch (NotImplementedException)
			{
				return null;
			}

			return placeFound ? p : null;
		}

		/// <summary>
		/// Row picked by a double-click, read by btnDownload_Click and cleared there once used.
		/// </summary>
		private GoldfishMeasurementDownload doubleClickMeasurement;

		/// <summary>
		/// Downloads the row under the pointer; when row is null the NullReferenceException is
		/// caught and nothing happens.
		/// </summary>
		private void download_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{

			GridViewRow row = (e.OriginalSource as FrameworkElement).ParentOfType<GridViewRow>();
			try
			{
				this.doubleClickMeasurement = (GoldfishMeasurementDownload)row.DataContext;
				btnDownload_Click(null, null);
			}
			catch (NullReferenceException) { }
		}

	}
}
