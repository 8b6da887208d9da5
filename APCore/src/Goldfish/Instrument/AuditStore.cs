/*
 * Loads an instrument's binary audit-store file into memory, parses its tagged fixed-layout
 * records and merges them into an audit database. The constructor checks that the file exists,
 * works out how many 64 KiB main blocks follow the system area, and calls Refresh to copy the
 * whole file into a byte buffer. Read must then parse that buffer: the system area gives the
 * header, capability-change and firmware-update records, and the main blocks give measurement,
 * calibration, shutdown, abnormal-packet and exception records. Store works only after Read; it
 * registers the instrument by its CPU id, loads the timestamps already stored, and inserts the
 * records that have no match. The static Load and Check methods query the same database by serial
 * number and return public value structs whose equality rests on timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using LanleLia.Goldfish.Stream;
using LanleLia.Squid.Database;

namespace LanleLia.Goldfish.Instrument
{
	/// <summary>
	/// One instance is tied to one file. It holds the raw bytes, the two header views and one list
	/// per record kind. The lists are filled only by Read, once for each Refresh.
	/// </summary>
	public class AuditStore
	{
		#region Structs
		/// <summary>
		/// Plain header that follows tag 240 in the system area. With Pack = 1 the fields sit byte
		/// for byte with no padding, so Marshal.SizeOf gives the exact number of bytes the record
		/// takes in the file. Each ByValTStr field keeps its last byte for the terminator, so a
		/// 16-byte field yields at most 15 characters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct AuditStoreHeader
		{
			/// <summary>
			/// Seconds counted from the 1970 epoch, as decoded by CreationDate.
			/// </summary>
			private uint creationDate;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			private byte[] sChipID;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string instType;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string serial;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
			public string boardRev;
			/// <summary>
			/// Marshalled inline, so its bytes sit between boardRev and the version words.
			/// </summary>
			public CapAChunk capabilities;
			/// <summary>
			/// Firmware version as three 16-bit parts, read back through FirmwareVersion.
			/// </summary>
			private ushort wMajor;
			private ushort wMinor;
			private ushort wBuild;

			public DateTime CreationDate
			{
				// A stored value of 86400 gives a DateTime exactly one day after the epoch. The
				// result carries no time-zone kind.
				get { return new DateTime(1970, 1, 1).AddSeconds(creationDate); }
			}

			public string CpuId
			{
				get
				{
					// Each of the 16 chip bytes becomes two uppercase hex digits, so the result is
					// 32 characters; bytes 0x0A, 0x3F begin the text "0A3F". StoreInstrument uses
					// this text as the key that identifies an instrument in the database.
					StringBuilder returnBuilder = new StringBuilder();
					foreach (byte b in sChipID) {
						returnBuilder.Append(b.ToString("X2"));
					}
					return returnBuilder.ToString();
				}
			}

			public Version FirmwareVersion
			{
				// The three words become a three-part Version, so parts 2, 1 and 300 print as
				// "2.1.300".
				get { return new Version(wMajor, wMinor, wBuild); }
			}

			/// <summary>
			/// Version parts are cast to ushort, so parts above 65535 wrap. The maintenance word in
			/// the Pellefen layout is left untouched.
			/// </summary>
			internal void SetFirmwareVersion(Version v)
			{
				wMajor = (ushort)v.Major;
				wMinor = (ushort)v.Minor;
				wBuild = (ushort)v.Build;
			}
		};

		/// <summary>
		/// Same fields in the same order as AuditStoreHeader, plus a trailing maintenance word, so
		/// its marshalled size is two bytes larger. Read uses this struct only for its size and
		/// rereads the shared prefix as a plain header.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct PellefenAuditStoreHeader
		{
			private uint creationDate;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			private byte[] sChipID;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string instType;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string serial;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
			public string boardRev;
			public CapAChunk capabilities;
			private ushort wMajor;
			private ushort wMinor;
			private ushort wBuild;
			/// <summary>
			/// Not included in FirmwareVersion, so the fourth part never reaches the database.
			/// </summary>
			private ushort wMaintenance;

			public DateTime CreationDate
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(creationDate); }
			}

			public string CpuId
			{
				get
				{
					StringBuilder returnBuilder = new StringBuilder();
					foreach (byte b in sChipID) {
						returnBuilder.Append(b.ToString("X2"));
					}
					return returnBuilder.ToString();
				}
			}

			public Version FirmwareVersion
			{
				get { return new Version(wMajor, wMinor, wBuild); }
			}

			/// <summary>
			/// Writes only the first three version words and narrows each part to 16 bits, as the
			/// plain header's method does.
			/// </summary>
			internal void SetFirmwareVersion(Version v)
			{
				wMajor = (ushort)v.Major;
				wMinor = (ushort)v.Minor;
				wBuild = (ushort)v.Build;
			}
		};

		/// <summary>
		/// Measurement record after tag 241; with Pack = 1 it takes 18 bytes: the time, the
		/// duration/flags word, then five coded levels.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASMeasurementRecord
		{
			private uint dwTime;
			/// <summary>
			/// Explicit layout lets the same four bytes be read either as one uint or byte by byte.
			/// </summary>
			[StructLayout(LayoutKind.Explicit)]
			public struct DurationStruct
			{
				[StructLayout(LayoutKind.Explicit)]
				public struct FlagsStruct
				{
					/// <summary>
					/// The three filler bytes only push bFlags to offset 3; they carry no value of
					/// their own.
					/// </summary>
					[FieldOffset(0)]
					private byte bStuffAlign1;
					[FieldOffset(1)]
					private byte bStuffAlign2;
					[FieldOffset(2)]
					private byte bStuffAlign3;
					[FieldOffset(3)]
					public byte bFlags;
				}

				/// <summary>
				/// Both fields start at offset 0, so flags.bFlags is byte 3 of dwDuration; on a
				/// little-endian machine that is the top eight bits of the uint.
				/// </summary>
				[FieldOffset(0)]
				public FlagsStruct flags;
				[FieldOffset(0)]
				public uint dwDuration;
			};
			internal DurationStruct duration;
			private ushort wLAeq;
			private ushort wLCPeak;
			private ushort wLAFMax;
			private ushort wL10;
			private ushort wL90;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public TimeSpan Duration
			{
				// The mask keeps the low 24 bits and drops the flag byte. For example, 0x01000E10
				// gives 0xE10 = 3600 seconds, and its top byte 1 makes Overload true.
				get { return TimeSpan.FromSeconds(duration.dwDuration & 0x00FFFFFF); }
			}

			public float LAeq
			{
				// Every level word passes through DecodeLevel, so a raw 0 reads as NaN and not as
				// a number.
				get { return AuditStore.DecodeLevel(wLAeq); }
			}

			public float LCPeak
			{
				get { return AuditStore.DecodeLevel(wLCPeak); }
			}

			public float LAFMax
			{
				get { return AuditStore.DecodeLevel(wLAFMax); }
			}

			public float L10
			{
				get { return AuditStore.DecodeLevel(wL10); }
			}

			public float L90
			{
				get { return AuditStore.DecodeLevel(wL90); }
			}

			public bool Overload
			{
				// Any nonzero value in the flag byte counts as an overload; the bits are not told
				// apart.
				get { return duration.flags.bFlags != 0; }
			}
		};

		/// <summary>
		/// Calibration record after tag 242; it takes 9 bytes because the last field is a single
		/// byte.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASCalibrationRecord
		{
			private uint dwTime;
			private ushort wLevel;
			private ushort wOffset;
			private byte wTemperature;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public float Level
			{
				// Same coding as the measurement levels: 9450 decodes to 84.5 and 0 decodes to
				// NaN.
				get { return AuditStore.DecodeLevel(wLevel); }
			}

			public float Offset
			{
				// Thousandths with a 20 offset: a raw 20500 gives 0.5 and a raw 0 gives -20.
				get { return (float)wOffset / 1000.0f - 20.0f; }
			}

			public float Temperature
			{
				// The arithmetic is done in int and then widened to float: a byte of 100 gives 100
				// + 200 - 273 = 27. The byte range 0 to 255 therefore covers -73 to 182.
				get { return wTemperature + 200 - 273; }
			}
		};

		/// <summary>
		/// Shutdown record after tag 243; it takes 16 bytes with Pack = 1.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASShutdownRecord
		{
			private uint dwTime;
			private ushort wUptime;
			private ushort wShutdown;
			private byte wMinTemp;
			private byte wMaxTemp;
			private ushort wMenuUsage;
			private uint dwViewUsage;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public TimeSpan UpTime
			{
				get
				{
					// Bit 15 chooses the unit. 0x8005 gives 5 minutes from the low 15 bits, while
					// 300 (bit 15 clear) gives 300 seconds.
					if ((wUptime & 32768) == 32768) {
						return TimeSpan.FromMinutes(wUptime & 0x7FFF);
					}
					return TimeSpan.FromSeconds(wUptime);
				}
			}

			public ShutdownReason Reason
			{
				// The cast is unchecked, so a code with no named member stays as its bare number.
				get { return (ShutdownReason)wShutdown; }
			}

			public GUI_MenuTYPE GuiMenuUsage
			{
				// A bit mask of the menus used; ASShutdown.MenuUsageBooleanString expands it bit
				// by bit.
				get { return (GUI_MenuTYPE)wMenuUsage; }
			}

			public GUI_ViewTYPE GuiViewUsage
			{
				get { return (GUI_ViewTYPE)dwViewUsage; }
			}

			public float MinTemperature
			{
				// Same byte coding as ASCalibrationRecord.Temperature: 100 gives 27.
				get { return wMinTemp + 200 - 273; }
			}

			public float MaxTemperature
			{
				get { return wMaxTemp + 200 - 273; }
			}
		}

		/// <summary>
		/// Capability-change record after tag 244 in the system area. Read copies the serial, type
		/// and capabilities of the last such record into updatedHeader.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASCapabilitiesChangeRecord
		{
			private uint dwTime;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string instType;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string serial;
			public CapAChunk capabilities;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}
		};

		/// <summary>
		/// Firmware-update record after tag 245; it takes 10 bytes. The last one read sets the
		/// version in updatedHeader.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASFirmwareUpdateRecord
		{
			private uint dwTime;
			private ushort wMajor;
			private ushort wMinor;
			private ushort wBuild;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public Version FirmwareVersion
			{
				get { return new Version(wMajor, wMinor, wBuild); }
			}
		};

		/// <summary>
		/// Exception record after tag 247; 4 + 40 + 4 = 48 bytes with Pack = 1.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASExceptionRecord
		{
			private uint dwTime;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
			private string message;
			private uint address;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public string Message
			{
				// Trim removes the padding whitespace around the fixed-length text.
				get { return message.Trim(); }
			}

			public string Address
			{
				// Always eight uppercase hex digits, for example 0x1A2B gives "00001A2B".
				get { return address.ToString("X8"); }
			}
		}

		/// <summary>
		/// Abnormal-packet record after tag 246; it takes 6 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASDebugAbnormalPacketRecord
		{
			private uint dwTime;
			private ushort wAbnormalCount;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public int AbnormalPacketCount
			{
				get { return wAbnormalCount; }
			}
		}
		#endregion Structs

		#region Public structs
		/// <summary>
		/// Value built from database rows, with the levels already decoded to floats. Equality and
		/// hashing use only Time and Duration, so two rows with the same start and length count as
		/// the same measurement.
		/// </summary>
		public struct ASMeasurement
		{
			DateTime time;
			TimeSpan duration;
			float wLAeq;
			float wLCPeak;
			float wLAFMax;
			float wL10;
			float wL90;
			byte flags;

			/// <summary>
			/// Used for the quick loads in Store, where only the start time and duration in whole
			/// seconds are needed for matching.
			/// </summary>
			public ASMeasurement(DateTime time, int duration)
			{
				this.time = time;
				this.duration = TimeSpan.FromSeconds(duration);
				wLAeq = 0;
				wLCPeak = 0;
				wLAFMax = 0;
				wL10 = 0;
				wL90 = 0;
				flags = 0;
			}

			public ASMeasurement(DateTime time, int duration, float laeq, float lcpeak, float lafmax, float l10, float l90, byte flags)
			{
				this.time = time;
				this.duration = TimeSpan.FromSeconds(duration);
				wLAeq = laeq;
				wLCPeak = lcpeak;
				wLAFMax = lafmax;
				wL10 = l10;
				wL90 = l90;
				this.flags = flags;
			}

			public DateTime Time
			{
				get { return time; }
			}

			public TimeSpan Duration
			{
				get { return duration; }
			}

			public float LAeq
			{
				get { return wLAeq; }
			}

			public float LCPeak
			{
				get { return wLCPeak; }
			}

			public float LAFMax
			{
				get { return wLAFMax; }
			}

			public float L10
			{
				get { return wL10; }
			}

			public float L90
			{
				get { return wL90; }
			}

			public bool Overload
			{
				get { return flags != 0; }
			}

			/// <summary>
			/// Compares with a raw file record through its decoded Time and masked Duration. This
			/// is the test Store uses to decide whether a record is already in the database.
			/// </summary>
			public bool CheckEqual(ASMeasurementRecord meas)
			{
				return (Time == meas.Time) && (Duration == meas.Duration);
			}

			public override bool Equals(Object obj)
			{
				// An object of any other type, or a boxed null, is never equal.
				if (obj == null || !(obj is ASMeasurement)) {
					return false;
				}
				return Time.Equals(((ASMeasurement)obj).Time) && Duration.Equals(((ASMeasurement)obj).Duration);
			}

			public override int GetHashCode()
			{
				// The 17/23 combining is done unchecked so that overflow wraps instead of
				// throwing. It hashes the same two fields that Equals compares, so equal values
				// get equal hashes.
				unchecked
				{
					int hash = 17;
					hash = hash * 23 + time.GetHashCode();
					hash = hash * 23 + duration.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Calibration as loaded from the database; its identity is the time alone.
		/// </summary>
		public struct ASCalibration
		{
			DateTime time;
			float wLevel;
			float wOffset;

			public ASCalibration(DateTime time)
			{
				this.time = time;
				wLevel = 0f;
				wOffset = 0f;
			}

			public ASCalibration(DateTime time, float level, float offset)
			{
				this.time = time;
				wLevel = level;
				wOffset = offset;
			}

			public DateTime Time
			{
				get { return time; }
			}

			public float Level
			{
				get { return wLevel; }
			}

			public float Offset
			{
				get { return wOffset; }
			}

			/// <summary>
			/// A file record and a stored row are the same calibration when their times match;
			/// level and offset are not compared.
			/// </summary>
			public bool CheckEqual(ASCalibrationRecord cal)
			{
				return Time == cal.Time;
			}

			public override bool Equals(Object obj)
			{
				if (obj == null || !(obj is ASCalibration)) {
					return false;
				}
				return Time.Equals(((ASCalibration)obj).Time);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					int hash = 17;
					hash = hash * 23 + time.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Shutdown as loaded from the database; its identity is the time alone, and the setters do
		/// not change that.
		/// </summary>
		public struct ASShutdown
		{
			DateTime time;
			TimeSpan upTime;
			ShutdownReason reason;
			GUI_MenuTYPE menuUsage;
			GUI_ViewTYPE viewUsage;
			float minTemp;
			float maxTemp;

			public ASShutdown(DateTime time)
			{
				this.time = time;
				upTime = TimeSpan.Zero;
				reason = ShutdownReason.MESSAGE_NOTHING;
				menuUsage = 0;
				viewUsage = 0;
				minTemp = 0;
				maxTemp = 0;
			}

			/// <summary>
			/// upTime is taken in seconds; the reason and the two usage masks are cast from their
			/// integer columns without range checks.
			/// </summary>
			public ASShutdown(DateTime time, int upTime, int reason, float minTemp, float maxTemp, int menu, int view)
			{
				this.time = time;
				this.upTime = TimeSpan.FromSeconds(upTime);
				this.reason = (ShutdownReason)reason;
				this.minTemp = minTemp;
				this.maxTemp = maxTemp;
				menuUsage = (GUI_MenuTYPE)menu;
				viewUsage = (GUI_ViewTYPE)view;
			}

			public DateTime Time
			{
				get { return time; }
			}

			public TimeSpan UpTime
			{
				get { return upTime; }
				set { upTime = value; }
			}

			public ShutdownReason Reason
			{
				get { return reason; }
				set { reason = value; }
			}

			public GUI_MenuTYPE MenuUsage
			{
				get { return menuUsage; }
				set { menuUsage = value; }
			}

			public float MinTemp
			{
				get { return minTemp; }
				set { minTemp = value; }
			}

			public float MaxTemp
			{
				get { return maxTemp; }
				set { maxTemp = value; }
			}

			public GUI_ViewTYPE ViewUsage
			{
				get { return viewUsage; }
				set { viewUsage = value; }
			}

			public bool CheckEqual(ASShutdownRecord shut)
			{
				return (Time == shut.Time);
			}

			public override bool Equals(Object obj)
			{
				if (obj == null || !(obj is ASShutdown)) {
					return false;
				}
				return Time.Equals(((ASShutdown)obj).Time);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					int hash = 17;
					hash = hash * 23 + time.GetHashCode();
					return hash;
				}
			}

			/// <summary>
			/// Enum.GetValues returns the members in ascending unsigned order, so the output runs
			/// from SingleTimer (1) up to TimeWeighting (0x8000). That makes 16 entries, each "1,"
			/// or "0,", with a trailing comma. A MenuUsage of 5 begins "1,0,1,0," for SingleTimer,
			/// RepeatTimer, Audio and TriggerDetail.
			/// </summary>
			internal string MenuUsageBooleanString()
			{
				StringBuilder sb = new StringBuilder();
				foreach (GUI_MenuTYPE placeholder in Enum.GetValues(typeof(GUI_MenuTYPE))) {
					TestUsageValue(sb, placeholder);
				}
				return sb.ToString();
			}

			/// <summary>
			/// A bit counts as used only when every bit of value is set in the mask; for single-bit
			/// members this is a plain bit test.
			/// </summary>
			private void TestUsageValue(StringBuilder sb, GUI_MenuTYPE value)
			{
				if ((MenuUsage & value) == value) {
					sb.Append("1,");
				} else {
					sb.Append("0,");
				}
			}

			private void TestUsageValue(StringBuilder sb, GUI_ViewTYPE value)
			{
				if ((ViewUsage & value) == value) {
					sb.Append("1,");
				} else {
					sb.Append("0,");
				}
			}

			/// <summary>
			/// Same expansion for the view mask: 31 named bits, lowest first, each followed by a
			/// comma.
			/// </summary>
			internal string ViewUsageBooleanString()
			{
				StringBuilder sb = new StringBuilder();
				foreach (GUI_ViewTYPE placeholder in Enum.GetValues(typeof(GUI_ViewTYPE))) {
					TestUsageValue(sb, placeholder);
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Capability change as loaded from the database. The quick constructor leaves serial, type
		/// and capabilities null.
		/// </summary>
		public struct ASCapabilitiesChange
		{
			DateTime time;
			string serial;
			string type;
			CapAChunk capabilities;

			public ASCapabilitiesChange(DateTime time)
			{
				this.time = time;
				serial = null;
				type = null;
				capabilities = null;
			}

			public ASCapabilitiesChange(DateTime time, string serial, string type, CapAChunk capa)
			{
				this.time = time;
				this.serial = serial;
				this.type = type;
				capabilities = capa;
			}

			public DateTime Time
			{
				get { return time; }
			}

			public string Serial
			{
				get { return serial; }
			}

			public string Type
			{
				get { return type; }
			}

			public CapAChunk Capabilities
			{
				get { return capabilities; }
			}

			public bool CheckEqual(ASCapabilitiesChangeRecord capa)
			{
				return Time == capa.Time;
			}

			public override bool Equals(Object obj)
			{
				if (obj == null || !(obj is ASCapabilitiesChange)) {
					return false;
				}
				return Time.Equals(((ASCapabilitiesChange)obj).Time);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					int hash = 17;
					hash = hash * 23 + time.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Firmware update as loaded from the database; the quick constructor gives version 0.0.
		/// </summary>
		public struct ASFirmwareUpdate
		{
			DateTime time;
			Version version;

			public ASFirmwareUpdate(DateTime time)
			{
				this.time = time;
				version = new Version();
			}

			public ASFirmwareUpdate(DateTime time, string version)
			{
				this.time = time;
				// Version parses the stored text, so a string such as "2.1.300" gives a three-part
				// version, and malformed text throws.
				this.version = new Version(version);
			}

			public DateTime Time
			{
				get { return time; }
			}

			public Version Version
			{
				get { return version; }
			}

			public bool CheckEqual(ASFirmwareUpdateRecord fw)
			{
				return Time == fw.Time;
			}

			public override bool Equals(Object obj)
			{
				if (obj == null || !(obj is ASFirmwareUpdate)) {
					return false;
				}
				return Time.Equals(((ASFirmwareUpdate)obj).Time);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					int hash = 17;
					hash = hash * 23 + time.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Abnormal-packet count as loaded from the database; its identity is the time alone.
		/// </summary>
		public struct ASDebugAbnormalPacket
		{
			DateTime time;
			int abnormalCount;

			public ASDebugAbnormalPacket(DateTime time)
			{
				this.time = time;
				this.abnormalCount = 0;
			}

			public ASDebugAbnormalPacket(DateTime time, int abnormalCount)
			{
				this.time = time;
				this.abnormalCount = abnormalCount;
			}

			public DateTime Time
			{
				get { return time; }
			}

			public int Count
			{
				get { return abnormalCount; }
			}

			public bool CheckEqual(ASDebugAbnormalPacketRecord fw)
			{
				return Time == fw.Time;
			}

			public override bool Equals(Object obj)
			{
				if (obj == null || !(obj is ASDebugAbnormalPacket)) {
					return false;
				}
				return Time.Equals(((ASDebugAbnormalPacket)obj).Time);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					int hash = 17;
					hash = hash * 23 + time.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Exception as loaded from the database; the quick constructor leaves message and address
		/// as empty strings.
		/// </summary>
		public struct ASException
		{
			DateTime time;
			string address;
			string message;

			public ASException(DateTime time)
			{
				this.time = time;
				this.address = "";
				this.message = "";
			}

			public ASException(DateTime time, string message, string address)
			{
				this.time = time;
				this.message = message;
				this.address = address;
			}

			public DateTime Time
			{
				get { return time; }
			}

			public string Message
			{
				get { return message; }
			}

			public string Address
			{
				get { return address; }
			}

			public bool CheckEqual(ASExceptionRecord fw)
			{
				return Time == fw.Time;
			}

			public override bool Equals(Object obj)
			{
				if (obj == null || !(obj is ASException)) {
					return false;
				}
				return Time.Equals(((ASException)obj).Time);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					int hash = 17;
					hash = hash * 23 + time.GetHashCode();
					return hash;
				}
			}
		}
		
		/// <summary>
		/// One bit per menu, using all 16 bits of the ushort stored in ASShutdownRecord.
		/// </summary>
		[Flags]
		public enum GUI_MenuTYPE : ushort
		{
			TimeWeighting = 0x8000,
			Brightness = 0x4000,
			Integrator = 0x2000,
			VoiceTag = 0x1000,
			StorageRate = 0x800,
			Language = 0x400,
			LevelColours = 0x200,
			SetClock = 0x100,
			ClearMemory = 0x80,
			DateTimeFormat = 0x40,
			FactoryReset = 0x20,
			TriggerTemplate = 0x10,
			TriggerDetail = 8,
			Audio = 4,
			RepeatTimer = 2,
			SingleTimer = 1
		};

		/// <summary>
		/// One bit per view page, 31 in all; the bit 0x100 has no member, and Ln_Page1 and Ln_Page2
		/// sit apart from each other in the mask.
		/// </summary>
		[Flags]
		public enum GUI_ViewTYPE : uint
		{
			General_Page1 = 0x80000000,
			General_Page2 = 0x40000000,
			General_Page3 = 0x20000000,
			General_Page4 = 0x10000000,

			SPL_Page1 = 0x08000000,
			SPL_Page2 = 0x04000000,
			SPL_Page3 = 0x02000000,

			LEQ_Page1 = 0x00800000,
			LEQ_Page2 = 0x00400000,
			LEQ_Page3 = 0x00200000,
			LEQ_Page4 = 0x00100000,

			Octave_Page1 = 0x00080000,
			Octave_Page2 = 0x00040000,
			Octave_Page3 = 0x00020000,
			Octave_Page4 = 0x00010000,

			ThirdOctave_Page1 = 0x00008000,
			ThirdOctave_Page2 = 0x00004000,
			ThirdOctave_Page3 = 0x00002000,
			ThirdOctave_Page4 = 0x00001000,
			ThirdOctave_Page5 = 0x00000800,
			ThirdOctave_Page6 = 0x00000400,
			ThirdOctave_Page7 = 0x00000200,

			Ln_Page1 = 0x01000000,
			Ln_Page2 = 0x00000010,

			Dose_Page1 = 0x00000080,
			Dose_Page2 = 0x00000040,
			Dose_Page3 = 0x00000020,

			NoiseNuisance_Page1 = 8,
			NoiseNuisance_Page2 = 4,
			NoiseNuisance_Page3 = 2,
			NoiseNuisance_Page4 = 1
		};

		/// <summary>
		/// Every nonzero reason has bit 15 set and a code from 1 to 7 in the low bits. Values are
		/// compared whole, not as separate bits.
		/// </summary>
		[Flags]
		public enum ShutdownReason : ushort
		{
			MESSAGE_NOTHING = 0,
			MESSAGE_FS_VERIFY_CHECK = 0x8001,
			MESSAGE_USER_SHUTDOWN = 0x8002,
			MESSAGE_BATTERY_FLAT = 0x8003,
			MESSAGE_TIMES_UP_AUTO_SWITCH_OFF = 0x8004,
			MESSAGE_NOISE_NUISANCE_BEEING_CONNECTED = 0x8005,
			MESSAGE_NOISE_NUISANCE_BEEING_DISCONNECTED = 0x8006,
			MESSAGE_NEW_LANGUAGE_SELECTED_REQUIRE_RESTART = 0x8007
		};
		#endregion Public structs

		/// <summary>
		/// Tag bytes that come before each record. Read reads one tag and then marshals the struct
		/// that matches it, so each value ties a tag to a layout.
		/// </summary>
		const int AUDITSTORE_HEADER = 240;

        const int AUDITSTORE_MEASUREMENT = 241;

        const int AUDITSTORE_CALIBRATION = 242;

        const int AUDITSTORE_SHUTDOWN = 243;

        const int AUDITSTORE_CAPACHANGE = 244;

        const int AUDITSTORE_FIRMWAREUPDATE = 245;

        const int AUDITSTORE_DEBUG_ABNORMAL = 246;

        const int AUDITSTORE_EXCEPTION = 247;

        const int AUDITSTORE_PELLEFEN_HEADER = 248;
	
		/// <summary>
		/// The first AUDITSTORE_SYSTEM_SIZE bytes are the system area. Each later block is
		/// AUDITSTORE_BLOCKSIZE bytes and is scanned as two halves of AUDITSTORE_LOGICAL_BLOCKSIZE.
		/// </summary>
		const int AUDITSTORE_BLOCKSIZE = 65536;
		const int AUDITSTORE_LOGICAL_BLOCKSIZE = 32768;
		const int AUDITSTORE_SYSTEM_SIZE = 65536;


		/// <summary>
		/// Gives access to the audit database used by Store.
		/// </summary>
		GoldfishCore core;
		string fileName;
		/// <summary>
		/// The whole file as read by Refresh; Read parses only this copy and never touches the file
		/// again.
		/// </summary>
		byte[] buffer;
		/// <summary>
		/// The header as written in the system area; StoreInstrument takes the CPU id and the
		/// first-recorded identity from it.
		/// </summary>
		AuditStoreHeader originalHeader;
		/// <summary>
		/// Starts as a copy of originalHeader, then takes the latest capability change and firmware
		/// update; StoreInstrument writes its serial and type.
		/// </summary>
		AuditStoreHeader updatedHeader;
		/// <summary>
		/// The record lists, filled by Read in the order the blocks and records are parsed.
		/// </summary>
		List<ASMeasurementRecord> measurements;
		List<ASCalibrationRecord> calibrations;
		List<ASShutdownRecord> shutdowns;
		List<ASCapabilitiesChangeRecord> capabilitiesChange;
		List<ASFirmwareUpdateRecord> firmwareUpdate;
		List<ASDebugAbnormalPacketRecord> abnormalPackets;
		List<ASExceptionRecord> exceptions;

		/// <summary>
		/// Set by Read and cleared by Refresh; Store does nothing while it is false.
		/// </summary>
		bool dataLoaded;
		long fileSize;
		/// <summary>
		/// The number of whole 64 KiB blocks after the system area, fixed at construction.
		/// </summary>
		int mainBlockCount;

		/// <summary>
		/// Only the file's existence and size are checked here; the bytes are loaded by the Refresh
		/// call at the end, and parsing waits for Read.
		/// </summary>
		public AuditStore(string fileName, GoldfishCore core)
		{
			FileInfo auditStoreInfo = new FileInfo(fileName);
			if (!auditStoreInfo.Exists) {
				// A missing file throws before any field is set.
				throw new IOException();
			}

			this.core = core;
			this.fileName = fileName;
			measurements = new List<ASMeasurementRecord>();
			calibrations = new List<ASCalibrationRecord>();
			shutdowns = new List<ASShutdownRecord>();
			capabilitiesChange = new List<ASCapabilitiesChangeRecord>();
			firmwareUpdate = new List<ASFirmwareUpdateRecord>();
			abnormalPackets = new List<ASDebugAbnormalPacketRecord>();
			exceptions = new List<ASExceptionRecord>();
			dataLoaded = false;
			fileSize = auditStoreInfo.Length;
			// Integer division drops a trailing partial block. A 1,114,112-byte file gives
			// (1,114,112 - 65,536) / 65,536 = 16 main blocks, and any file under two full blocks
			// gives 0.
			mainBlockCount = (int)((fileSize - AUDITSTORE_SYSTEM_SIZE) / AUDITSTORE_BLOCKSIZE);

			Refresh();
		}

		/// <summary>
		/// Parses the buffer loaded by Refresh in two passes, first the system area and then the
		/// main blocks. A second call does nothing until Refresh clears the lists and dataLoaded.
		/// </summary>
		public void Read()
		{
			if (dataLoaded) {
				return;
			}

			// The reader works on the in-memory copy, so the explicit seeks below cost nothing and
			// leave the file untouched.
			BinaryReader reader = new BinaryReader(new MemoryStream(buffer));

			byte srcType = 0;
			uint firstLoopOffset = 0;

			// The system area holds only header (plain or Pellefen), firmware-update and
			// capability-change records. Parsing stops at the first 0xFF tag, or at any other tag.
			while (firstLoopOffset < AUDITSTORE_SYSTEM_SIZE)
			{
				// The offset is tracked by hand and the stream is positioned from it before each
				// tag, so each record advances by exactly its marshalled size.
				reader.BaseStream.Seek(firstLoopOffset, SeekOrigin.Begin);
				srcType = reader.ReadByte();
				firstLoopOffset += 1;

				if (srcType == 0xFF) {
					break;
				}

				if ((srcType != AUDITSTORE_HEADER) && (srcType != AUDITSTORE_FIRMWAREUPDATE) && (srcType != AUDITSTORE_CAPACHANGE) && (srcType != AUDITSTORE_PELLEFEN_HEADER)) {
					break;
				}

				switch (srcType) {
					case AUDITSTORE_HEADER:
					{
						AuditStoreHeader header = (AuditStoreHeader)ReadStruct(reader, typeof(AuditStoreHeader));
						// The offset moves past the struct; with the tag byte already counted, the
						// next tag sits right after the record.
						firstLoopOffset += (uint)Marshal.SizeOf(header);
						// A later header tag in the same area overwrites both views.
						originalHeader = header;
						updatedHeader = header;
						break;
					}

					case AUDITSTORE_CAPACHANGE:
					{
						ASCapabilitiesChangeRecord capa = (ASCapabilitiesChangeRecord)ReadStruct(reader, typeof(ASCapabilitiesChangeRecord));
						firstLoopOffset += (uint)Marshal.SizeOf(capa);
						capabilitiesChange.Add(capa);
						break;
					}

					case AUDITSTORE_FIRMWAREUPDATE:
					{
						ASFirmwareUpdateRecord fwup = (ASFirmwareUpdateRecord)ReadStruct(reader, typeof(ASFirmwareUpdateRecord));
						firstLoopOffset += (uint)Marshal.SizeOf(fwup);
						firmwareUpdate.Add(fwup);
						break;
					}

					case AUDITSTORE_PELLEFEN_HEADER:
					{
						// Reading the Pellefen struct here moves the stream only; the values kept
						// come from the plain-header read below.
						PellefenAuditStoreHeader pellefenHeader = (PellefenAuditStoreHeader)ReadStruct(reader, typeof(PellefenAuditStoreHeader));
						// The Pellefen layout begins with the plain header's fields, so the
						// instrument's identity is read from the same bytes.
						reader.BaseStream.Seek(firstLoopOffset, SeekOrigin.Begin);
						originalHeader = (AuditStoreHeader)ReadStruct(reader, typeof(AuditStoreHeader));
						updatedHeader = originalHeader;
						// The advance uses the larger Pellefen size, so the maintenance word is
						// skipped and not read as a tag.
						firstLoopOffset += (uint)Marshal.SizeOf(pellefenHeader);
						break;
					}
				}
			}

			// Only the last capability change counts, so updatedHeader shows the newest identity
			// while originalHeader keeps the first.
			if (capabilitiesChange.Count > 0)
			{
				ASCapabilitiesChangeRecord record = capabilitiesChange[capabilitiesChange.Count - 1];
				updatedHeader.serial = record.serial;
				updatedHeader.instType = record.instType;
				updatedHeader.capabilities = record.capabilities;
			}

			if (firmwareUpdate.Count > 0)
			{
				ASFirmwareUpdateRecord record = firmwareUpdate[firmwareUpdate.Count - 1];
				// The version is narrowed to three 16-bit words by SetFirmwareVersion.
				updatedHeader.SetFirmwareVersion(record.FirmwareVersion);
			}

			// Sequence numbers of the main blocks in use, gathered from the first two bytes of
			// each block.
			List<ushort> secondLoopOffsets = new List<ushort>();
			ushort nextBlock = 0;

			// The scan stops at the first block whose sequence word is 0xFFFF; blocks after it are
			// not checked.
			for (ushort i = 0; i < mainBlockCount; i++)
			{
				reader.BaseStream.Seek((i + 1) * AUDITSTORE_BLOCKSIZE, SeekOrigin.Begin);
				nextBlock = reader.ReadUInt16();
				if (nextBlock == 0xFFFF) {
					break;
				}
				secondLoopOffsets.Add(nextBlock);
			}

			// Order so we preserve the order they were written into the store.
			secondLoopOffsets.Sort();

			// Each block's position comes from its sequence number, not from the place where the
			// number was found.
			foreach (ushort block in secondLoopOffsets)
			{

				srcType = 0;
				// Records start after the two-byte sequence word.
				uint secondLoopOffset = 2;

				while (secondLoopOffset < AUDITSTORE_BLOCKSIZE)
				{
					// The block index is the sequence number modulo the block count. With 4
					// blocks, number 6 maps to 6 % 4 = 2, so block offset (2 + 1) * 65536 =
					// 196608, and the first tag is read at 196610.
					reader.BaseStream.Seek((((block % (mainBlockCount)) + 1) * AUDITSTORE_BLOCKSIZE) + secondLoopOffset, SeekOrigin.Begin);
					srcType = reader.ReadByte();
					secondLoopOffset += 1;

					// 0xFF or 0xEE marks the end of used space in a half. In the first half it
					// jumps to offset 32768; in the second half it ends the block. The second half
					// has no sequence word, so scanning there starts at its first byte.
					if ((srcType == 0xFF) || (srcType == 0xEE)) {
						if (secondLoopOffset >= AUDITSTORE_LOGICAL_BLOCKSIZE) {
							// This is the end of second loop.
							break;
						}
						// Jump to the next logical block.
						secondLoopOffset = AUDITSTORE_LOGICAL_BLOCKSIZE;
						continue;
					}

					// An unknown tag ends only the current block; scanning goes on with the next
					// sequence number.
					if ((srcType != AUDITSTORE_MEASUREMENT) && (srcType != AUDITSTORE_CALIBRATION) && (srcType != AUDITSTORE_SHUTDOWN) && (srcType != AUDITSTORE_DEBUG_ABNORMAL) && (srcType != AUDITSTORE_EXCEPTION)) {
						break;
					}

					switch (srcType) {
						case AUDITSTORE_MEASUREMENT:
						{
							ASMeasurementRecord meas = (ASMeasurementRecord)ReadStruct(reader, typeof(ASMeasurementRecord));
							secondLoopOffset += (uint)Marshal.SizeOf(meas);
							measurements.Add(meas);
							break;
						}

						case AUDITSTORE_CALIBRATION:
						{
							ASCalibrationRecord cal = (ASCalibrationRecord)ReadStruct(reader, typeof(ASCalibrationRecord));
							secondLoopOffset += (uint)Marshal.SizeOf(cal);
							calibrations.Add(cal);
							break;
						}

						case AUDITSTORE_SHUTDOWN:
						{
							ASShutdownRecord shut = (ASShutdownRecord)ReadStruct(reader, typeof(ASShutdownRecord));
							secondLoopOffset += (uint)Marshal.SizeOf(shut);
							shutdowns.Add(shut);
							break;
						}

						case AUDITSTORE_DEBUG_ABNORMAL:
						{
							ASDebugAbnormalPacketRecord shut = (ASDebugAbnormalPacketRecord)ReadStruct(reader, typeof(ASDebugAbnormalPacketRecord));
							secondLoopOffset += (uint)Marshal.SizeOf(shut);
							abnormalPackets.Add(shut);
							break;
						}

						case AUDITSTORE_EXCEPTION:
						{
							ASExceptionRecord exc = (ASExceptionRecord)ReadStruct(reader, typeof(ASExceptionRecord));
							secondLoopOffset += (uint)Marshal.SizeOf(exc);
							exceptions.Add(exc);
							break;
						}
					}
				}
			}

			// The MemoryStream only wraps the buffer, so closing it leaves the buffer ready for
			// another Read after Refresh.
			reader.Close();

			dataLoaded = true;
		}

		/// <summary>
		/// Drops all parsed data and reloads the file's bytes; Read must be called again before
		/// Store does anything.
		/// </summary>
		public void Refresh()
		{
			// Both headers are zeroed so that stale values cannot survive if the new bytes contain
			// no header tag.
			originalHeader = new AuditStoreHeader();
			updatedHeader = new AuditStoreHeader();

			measurements.Clear();
			calibrations.Clear();
			shutdowns.Clear();
			capabilitiesChange.Clear();
			firmwareUpdate.Clear();
			abnormalPackets.Clear();
			exceptions.Clear();
			dataLoaded = false;

			// Opened read-only with read sharing and a 512-byte buffer; the options are passed as
			// a numeric value cast to FileOptions.
			FileStream fs = new FileStream(this.fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 512, (FileOptions)0x20000000);
			// The buffer is sized from the length taken in the constructor, so only that many
			// bytes are read even if the file has changed since.
			buffer = new byte[this.fileSize];
			// The file is read in 512-byte steps to match the buffer size given to the FileStream;
			// the last step reads what is left.
			for (int readBytes = 0; readBytes < this.fileSize; readBytes += 512) {
				fs.Read(buffer, readBytes, (int)Math.Min(512, this.fileSize - readBytes));
				// Sleep to prevent 100% CPU usage.
				System.Threading.Thread.Sleep(10);
			}
			fs.Close();
			fs.Dispose();
		}

		/// <summary>
		/// Reads exactly the marshalled size of the struct from the current position and converts
		/// it; the caller advances its own offset by the same size.
		/// </summary>
		private static Object ReadStruct(BinaryReader reader, Type structType)
		{
			int size = Marshal.SizeOf(structType);
			byte[] data = reader.ReadBytes(size);
			return BytesToStruct(data, structType);
		}

		/// <summary>
		/// Copies the bytes into unmanaged memory, marshals them into a new object and frees the
		/// memory. Here the file bytes become records, and LoadCapabilitiesChange turns a database
		/// blob back into CapAChunk the same way.
		/// </summary>
		private static Object BytesToStruct(byte[] data, Type structType)
		{
			IntPtr tempPointer = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, tempPointer, data.Length);
			Object obj = Marshal.PtrToStructure(tempPointer, structType);
			Marshal.FreeHGlobal(tempPointer);
			return obj;
		}

		/// <summary>
		/// The reverse of BytesToStruct. It is used to save CapAChunk values as byte blobs, so the
		/// stored bytes have the marshalled layout.
		/// </summary>
		protected static byte[] StructToBytes(object structObj)
		{
			int rawsize = Marshal.SizeOf(structObj);
			IntPtr buffer = Marshal.AllocHGlobal(rawsize);
			Marshal.StructureToPtr(structObj, buffer, true);
			byte[] rawdatas = new byte[rawsize];
			Marshal.Copy(buffer, rawdatas, 0, rawsize);
			Marshal.FreeHGlobal(buffer);
			return rawdatas;
		}

		/// <summary>
		/// Hundredths with a 10 offset: 9450 gives 94.5 - 10 = 84.5. A raw 0 means no value and
		/// gives NaN, and 65535 gives the top value, 645.35.
		/// </summary>
		internal static float DecodeLevel(ushort value)
		{
			if (value == 0)
				return float.NaN;
			else
				return (float)value / 100.0f - 10;
		}

		/// <summary>
		/// Writes the parsed records to the database in seven passes, one per record kind, in the
		/// order the lists were filled. start and end are stored only on the instrument row. cancel
		/// is checked before each record and is never reset, so once set every later pass stops at
		/// its first record.
		/// </summary>
		public void Store(StoreProgressDelegate spd, ref bool cancel, DateTime? start, DateTime? end)
		{
			// Nothing is written unless Read has parsed the buffer.
			if (!dataLoaded) {
				return;
			}
			// The connection is opened and closed around each step and disposed at the end of this
			// method.
			DBConnection connection = core.AuditStoreDatabase;

			// Store instrument
			int instId = StoreInstrument(connection, start, end);

			// The quick loads fetch only the fields that the CheckEqual methods compare.
			List<ASMeasurement> storedMeasList = LoadMeasurements(connection, instId, true, null, null);
			List<ASCalibration> storedCalList = LoadCalibrations(connection, instId, true, null, null);
			List<ASShutdown> storedShutList = LoadShutdowns(connection, instId, true);
			List<ASCapabilitiesChange> storedCapaList = LoadCapabilitiesChange(connection, instId, true);
			List<ASFirmwareUpdate> storedFwList = LoadFirmwareUpdates(connection, instId, true);
			List<ASDebugAbnormalPacket> storedAbList = LoadAbnormalPackets(connection, instId, true);
			List<ASException> storedExList = LoadExceptions(connection, instId, true);

			int currentStore = 0;
			// One counter runs across all seven passes, so progress rises steadily from the first
			// pass to the last. If there are no records, no pass runs and nothing is divided by
			// zero.
			int totalStore = measurements.Count + calibrations.Count + shutdowns.Count + capabilitiesChange.Count + firmwareUpdate.Count + abnormalPackets.Count + exceptions.Count;
			// Index in the stored list where the next search starts; each pass resets it to 0.
			int foundIndex = 0;
			try {
				connection.Open();
				for (int measIndex = 0; measIndex < measurements.Count; ++measIndex) {
					ASMeasurementRecord meas = measurements[measIndex];
					if (cancel) {
						// Cancel operation
						break;
					}
					++currentStore;
					// Measurements report every 100 records and the other kinds every 10. With 250
					// records in all, record 200 reports 200 / 250 * 100 = 80.
					if (currentStore % 100 == 0) {
						spd((int)(((float)currentStore / (float)totalStore) * 100.0f));
					}
					// The search starts at the last match, so stored rows before that index are
					// not checked again. This relies on file records and stored rows coming in the
					// same order.
					int matchIndex = storedMeasList.FindIndex(foundIndex, (ASMeasurement meas2) => meas2.CheckEqual(meas));
					if (matchIndex < 0) {
						// Not found in DB
						DBCommand command = new DBCommand();
						command.CommandText = "INSERT INTO Measurement (Instrument, StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags)";
						command.CommandText += " VALUES (@Instrument, @StartTime, @Duration, @LAeq, @LCPeak, @LAFMax, @L10, @L90, @Flags)";
						command.AddParameter("@Instrument", instId);
						command.AddParameter("@StartTime", meas.Time);
						command.AddParameter("@Duration", (int)meas.Duration.TotalSeconds);
						command.AddParameter("@LAeq", meas.LAeq);
						command.AddParameter("@LCPeak", meas.LCPeak);
						command.AddParameter("@LAFMax", meas.LAFMax);
						command.AddParameter("@L10", meas.L10);
						command.AddParameter("@L90", meas.L90);
						// The raw flag byte is stored, not the Overload bool, so LoadMeasurements
						// can rebuild it as a byte.
						command.AddParameter("@Flags", meas.duration.flags.bFlags);
						connection.Execute(command);
					} else {
						// Continue the next search from the last match
						foundIndex = matchIndex;
					}
				}
			}
			catch (DBException) {
			}
			finally {
				// A DBException ends only the current pass; it is swallowed here, and the next
				// pass opens the connection again.
				connection.Close();
			}
			
			// Each kind has its own stored list, so its search starts from the top.
			foundIndex = 0;
			try {
				connection.Open();
				for (int calIndex = 0; calIndex < calibrations.Count; ++calIndex) {
					ASCalibrationRecord cal = calibrations[calIndex];
					if (cancel) {
						// Cancel operation
						break;
					}
					++currentStore;
					if (currentStore % 10 == 0) {
						spd((int)(((float)currentStore / (float)totalStore) * 100.0f));
					}
					int matchIndex = storedCalList.FindIndex(foundIndex, (ASCalibration cal2) => cal2.CheckEqual(cal));
					if (matchIndex < 0) {
						// Not found in DB

						DBCommand command = new DBCommand();
						command.CommandText = "INSERT INTO Calibration (Instrument, [Time], Level, Offset, Temperature)";
						command.CommandText += " VALUES (@Instrument, @Time, @Level, @Offset, @Temp)";
						command.AddParameter("@Instrument", instId);
						command.AddParameter("@Time", cal.Time);
						command.AddParameter("@Level", cal.Level);
						command.AddParameter("@Offset", cal.Offset);
						command.AddParameter("@Temp", cal.Temperature);
						connection.Execute(command);
					} else {
						// Continue the next search from the last match
						foundIndex = matchIndex;
					}
				}
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}


			foundIndex = 0;
			try {
				connection.Open();
				for (int shutIndex = 0; shutIndex < shutdowns.Count; ++shutIndex) {
					ASShutdownRecord shut = shutdowns[shutIndex];
					if (cancel) {
						// Cancel operation
						break;
					}
					++currentStore;
					if (currentStore % 10 == 0) {
						spd((int)(((float)currentStore / (float)totalStore) * 100.0f));
					}
					int matchIndex = storedShutList.FindIndex(foundIndex, (ASShutdown shut2) => shut2.CheckEqual(shut));
					if (matchIndex < 0) {
						// Not found in DB

						DBCommand command = new DBCommand();
						command.CommandText = "INSERT INTO [Shutdown] (Instrument, [Time], UpTime, Reason, MinTemp, MaxTemp, MenuUsage, ViewUsage)";
						command.CommandText += " VALUES (@Instrument, @Time, @UpTime, @Reason, @MinTemp, @MaxTemp, @MenuUsage, @ViewUsage)";
						command.AddParameter("@Instrument", instId);
						command.AddParameter("@Time", shut.Time);
						command.AddParameter("@UpTime", (int)shut.UpTime.TotalSeconds);
						// The enum values are stored as their numbers, and LoadShutdowns casts
						// them back.
						command.AddParameter("@Reason", (ushort)shut.Reason);
						command.AddParameter("@MinTemp", shut.MinTemperature);
						command.AddParameter("@MaxTemp", shut.MaxTemperature);
						command.AddParameter("@MenuUsage", (ushort)shut.GuiMenuUsage);
						command.AddParameter("@ViewUsage", (uint)shut.GuiViewUsage);
						connection.Execute(command);
					} else {
						// Continue the next search from the last match
						foundIndex = matchIndex;
					}
				}
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}


			foundIndex = 0;
			try {
				connection.Open();
				for (int capaIndex = 0; capaIndex < capabilitiesChange.Count; ++capaIndex) {
					ASCapabilitiesChangeRecord capa = capabilitiesChange[capaIndex];
					if (cancel) {
						// Cancel operation
						break;
					}
					++currentStore;
					if (currentStore % 10 == 0) {
						spd((int)(((float)currentStore / (float)totalStore) * 100.0f));
					}
					int matchIndex = storedCapaList.FindIndex(foundIndex, (ASCapabilitiesChange capa2) => capa2.CheckEqual(capa));
					if (matchIndex < 0) {
						// Not found in DB

						DBCommand command = new DBCommand();
						command.CommandText = "INSERT INTO CapabilitiesChange (Instrument, [Time], Serial, Type, Capabilities)";
						command.CommandText += " VALUES (@Instrument, @Time, @Serial, @Type, @Capabilities)";
						command.AddParameter("@Instrument", instId);
						command.AddParameter("@Time", capa.Time);
						command.AddParameter("@Serial", capa.serial);
						command.AddParameter("@Type", capa.instType);
						// Stored as the marshalled bytes so that LoadCapabilitiesChange can
						// rebuild the object with BytesToStruct.
						command.AddParameter("@Capabilities", StructToBytes(capa.capabilities));
						connection.Execute(command);
					} else {
						// Continue the next search from the last match
						foundIndex = matchIndex;
					}
				}
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}

			foundIndex = 0;
			try {
				connection.Open();
				for (int fwIndex = 0; fwIndex < firmwareUpdate.Count; ++fwIndex) {
					ASFirmwareUpdateRecord fw = firmwareUpdate[fwIndex];
					if (cancel) {
						// Cancel operation
						break;
					}
					++currentStore;
					if (currentStore % 10 == 0) {
						spd((int)(((float)currentStore / (float)totalStore) * 100.0f));
					}
					int matchIndex = storedFwList.FindIndex(foundIndex, (ASFirmwareUpdate fw2) => fw2.CheckEqual(fw));
					if (matchIndex < 0) {
						// Not found in DB

						DBCommand command = new DBCommand();
						command.CommandText = "INSERT INTO FirmwareUpdate (Instrument, [Time], Version)";
						command.CommandText += " VALUES (@Instrument, @Time, @Version)";
						command.AddParameter("@Instrument", instId);
						command.AddParameter("@Time", fw.Time);
						// Version.ToString keeps only the parts that are set, and ASFirmwareUpdate
						// parses that text back.
						command.AddParameter("@Version", fw.FirmwareVersion.ToString());
						connection.Execute(command);
					} else {
						// Continue the next search from the last match
						foundIndex = matchIndex;
					}
				}
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}

			foundIndex = 0;
			try {
				connection.Open();
				for (int abIndex = 0; abIndex < abnormalPackets.Count; ++abIndex) {
					ASDebugAbnormalPacketRecord ab = abnormalPackets[abIndex];
					if (cancel) {
						// Cancel operation
						break;
					}
					++currentStore;
					if (currentStore % 10 == 0) {
						spd((int)(((float)currentStore / (float)totalStore) * 100.0f));
					}
					int matchIndex = storedAbList.FindIndex(foundIndex, (ASDebugAbnormalPacket fw2) => fw2.CheckEqual(ab));
					if (matchIndex < 0) {
						// Not found in DB

						DBCommand command = new DBCommand();
						command.CommandText = "INSERT INTO DebugAbnormalPacket (Instrument, [Time], Count)";
						command.CommandText += " VALUES (@Instrument, @Time, @Count)";
						command.AddParameter("@Instrument", instId);
						command.AddParameter("@Time", ab.Time);
						// The count is passed as text.
						command.AddParameter("@Count", ab.AbnormalPacketCount.ToString());
						connection.Execute(command);
					} else {
						// Continue the next search from the last match
						foundIndex = matchIndex;
					}
				}
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}

			foundIndex = 0;
			try {
				connection.Open();
				for (int exIndex = 0; exIndex < exceptions.Count; ++exIndex) {
					ASExceptionRecord ex = exceptions[exIndex];
					if (cancel) {
						// Cancel operation
						break;
					}
					++currentStore;
					if (currentStore % 10 == 0) {
						spd((int)(((float)currentStore / (float)totalStore) * 100.0f));
					}
					int matchIndex = storedExList.FindIndex(foundIndex, (ASException ex2) => ex2.CheckEqual(ex));
					if (matchIndex < 0) {
						// Not found in DB

						DBCommand command = new DBCommand();
						command.CommandText = "INSERT INTO Exception (Instrument, [Time], Address, Message)";
						command.CommandText += " VALUES (@Instrument, @Time, @Address, @Message)";
						command.AddParameter("@Instrument", instId);
						command.AddParameter("@Time", ex.Time);
						command.AddParameter("@Address", ex.Address);
						command.AddParameter("@Message", ex.Message);
						connection.Execute(command);
					} else {
						// Continue the next search from the last match
						foundIndex = matchIndex;
					}
				}
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}

			// The connection is disposed here, so the next Store call gets a new one from core.
			connection.Dispose();
		}

		/// <summary>
		/// In quick mode it selects only the two fields used for matching and ignores the range. In
		/// full mode it adds a start-time range when both bounds are given. It opens and closes the
		/// connection it is given, and a DBException yields whatever rows were read before it.
		/// </summary>
		private static List<ASMeasurement> LoadMeasurements(DBConnection connection, int instrumentId, bool quick, DateTime? start, DateTime? end)
		{
			List<ASMeasurement> returnList = new List<ASMeasurement>();
			try {
				connection.Open();
				DBCommand command = new DBCommand();
				if (quick) {
					command.CommandText = "SELECT StartTime, Duration FROM Measurement WHERE Instrument = @Instrument";
				} else {
					command.CommandText = "SELECT StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags FROM Measurement WHERE Instrument = @Instrument";
					// A single bound is ignored; the range filters only when both are set.
					if(start.HasValue && end.HasValue)
					{
						command.CommandText += " AND [StartTime] BETWEEN @Start AND @End";
						command.AddParameter("@Start", start.Value);
						command.AddParameter("@End", end.Value);
					}
				}
				command.AddParameter("@Instrument", instrumentId);
				DBReader reader = connection.ExecuteReader(command);
				ASMeasurement measurement;
				while (reader.Read()) {
					if (quick) {
						measurement = new ASMeasurement(reader.GetDateTime(0), reader.GetInt(1));
					} else {
						measurement = new ASMeasurement(reader.GetDateTime(0), reader.GetInt(1), reader.GetFloat(2), reader.GetFloat(3), reader.GetFloat(4), reader.GetFloat(5), reader.GetFloat(6), (byte)reader.GetByte(7));
					}
					// Contains uses ASMeasurement.Equals, so rows that repeat a start time and
					// duration are kept once, first row first.
					if (!returnList.Contains(measurement)) {
						returnList.Add(measurement);
					}
				}
				reader.Close();
				reader.Dispose();
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}
			return returnList;
		}

		/// <summary>
		/// Same pattern as LoadMeasurements, keyed on the time alone, so calibrations that share a
		/// time are kept once.
		/// </summary>
		private static List<ASCalibration> LoadCalibrations(DBConnection connection, int instrumentId, bool quick, DateTime? start, DateTime? end)
		{
			List<ASCalibration> returnList = new List<ASCalibration>();
			try {
				connection.Open();
				DBCommand command = new DBCommand();
				if (quick) {
					command.CommandText = "SELECT [Time] FROM Calibration WHERE Instrument = @Instrument";
				} else {
					command.CommandText = "SELECT [Time], Level, Offset FROM Calibration WHERE Instrument = @Instrument";
					if(start.HasValue && end.HasValue)
					{
						command.CommandText += " AND [Time] BETWEEN @Start AND @End";
						command.AddParameter("@Start", start.Value);
						command.AddParameter("@End", end.Value);
					}
				}
				command.AddParameter("@Instrument", instrumentId);
				DBReader reader = connection.ExecuteReader(command);
				ASCalibration calibration;
				while (reader.Read()) {
					if (quick) {
						calibration = new ASCalibration(reader.GetDateTime(0));
					} else {
						calibration = new ASCalibration(reader.GetDateTime(0), reader.GetFloat(1), reader.GetFloat(2));
					}
					if (!returnList.Contains(calibration)) {
						returnList.Add(calibration);
					}
				}
				reader.Close();
				reader.Dispose();
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}
			return returnList;
		}

		/// <summary>
		/// Loads shutdowns with no range filter; rows that share a time are kept once.
		/// </summary>
		private static List<ASShutdown> LoadShutdowns(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASShutdown> returnList = new List<ASShutdown>();
			try {
				connection.Open();
				DBCommand command = new DBCommand();
				if (quick) {
					command.CommandText = "SELECT [Time] FROM [Shutdown] WHERE Instrument = @Instrument";
				} else {
					command.CommandText = "SELECT [Time], UpTime, Reason, MinTemp, MaxTemp, MenuUsage, ViewUsage FROM [Shutdown] WHERE Instrument = @Instrument";
				}
				command.AddParameter("@Instrument", instrumentId);
				DBReader reader = connection.ExecuteReader(command);
				ASShutdown shutdown;
				while (reader.Read()) {
					if (quick) {
						shutdown = new ASShutdown(reader.GetDateTime(0));
					} else {
						shutdown = new ASShutdown(reader.GetDateTime(0), reader.GetInt(1), reader.GetInt(2), reader.GetFloat(3), reader.GetFloat(4), reader.GetInt(5), reader.GetInt(6));
					}
					if (!returnList.Contains(shutdown)) {
						returnList.Add(shutdown);
					}
				}
				reader.Close();
				reader.Dispose();
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}
			return returnList;
		}

		/// <summary>
		/// Full mode rebuilds CapAChunk from the stored blob; rows that share a time are kept once.
		/// </summary>
		private static List<ASCapabilitiesChange> LoadCapabilitiesChange(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASCapabilitiesChange> returnList = new List<ASCapabilitiesChange>();
			try {
				connection.Open();
				DBCommand command = new DBCommand();
				if (quick) {
					command.CommandText = "SELECT [Time] FROM CapabilitiesChange WHERE Instrument = @Instrument";
				} else {
					command.CommandText = "SELECT [Time], Serial, Type, Capabilities FROM CapabilitiesChange WHERE Instrument = @Instrument";
				}
				command.AddParameter("@Instrument", instrumentId);
				DBReader reader = connection.ExecuteReader(command);
				ASCapabilitiesChange change;
				while (reader.Read()) {
					if (quick) {
						change = new ASCapabilitiesChange(reader.GetDateTime(0));
					} else {
						// Column 3 must hold bytes in the layout written by StructToBytes.
						change = new ASCapabilitiesChange(reader.GetDateTime(0), reader.GetString(1), reader.GetString(2), (CapAChunk)BytesToStruct((byte[])reader[3], typeof(CapAChunk)));
					}
					if (!returnList.Contains(change)) {
						returnList.Add(change);
					}
				}
				reader.Close();
				reader.Dispose();
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}
			return returnList;
		}

		/// <summary>
		/// Full mode parses the stored version text through ASFirmwareUpdate; rows that share a
		/// time are kept once.
		/// </summary>
		private static List<ASFirmwareUpdate> LoadFirmwareUpdates(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASFirmwareUpdate> returnList = new List<ASFirmwareUpdate>();
			try {
				connection.Open();
				DBCommand command = new DBCommand();
				if (quick) {
					command.CommandText = "SELECT [Time] FROM FirmwareUpdate WHERE Instrument = @Instrument";
				} else {
					command.CommandText = "SELECT [Time], Version FROM FirmwareUpdate WHERE Instrument = @Instrument";
				}
				command.AddParameter("@Instrument", instrumentId);
				DBReader reader = connection.ExecuteReader(command);
				ASFirmwareUpdate change;
				while (reader.Read()) {
					if (quick) {
						change = new ASFirmwareUpdate(reader.GetDateTime(0));
					} else {
						change = new ASFirmwareUpdate(reader.GetDateTime(0), reader.GetString(1));
					}
					if (!returnList.Contains(change)) {
						returnList.Add(change);
					}
				}
				reader.Close();
				reader.Dispose();
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}
			return returnList;
		}

		/// <summary>
		/// Loads abnormal-packet counts; rows that share a time are kept once.
		/// </summary>
		private static List<ASDebugAbnormalPacket> LoadAbnormalPackets(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASDebugAbnormalPacket> returnList = new List<ASDebugAbnormalPacket>();
			try {
				connection.Open();
				DBCommand command = new DBCommand();
				if (quick) {
					command.CommandText = "SELECT [Time] FROM DebugAbnormalPacket WHERE Instrument = @Instrument";
				} else {
					command.CommandText = "SELECT [Time], [Count] FROM DebugAbnormalPacket WHERE Instrument = @Instrument";
				}
				command.AddParameter("@Instrument", instrumentId);
				DBReader reader = connection.ExecuteReader(command);
				ASDebugAbnormalPacket change;
				while (reader.Read()) {
					if (quick) {
						change = new ASDebugAbnormalPacket(reader.GetDateTime(0));
					} else {
						change = new ASDebugAbnormalPacket(reader.GetDateTime(0), reader.GetInt(1));
					}
					if (!returnList.Contains(change)) {
						returnList.Add(change);
					}
				}
				reader.Close();
				reader.Dispose();
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}
			return returnList;
		}

		/// <summary>
		/// Full mode reads the message and then the address, in that column order; rows that share
		/// a time are kept once.
		/// </summary>
		private static List<ASException> LoadExceptions(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASException> returnList = new List<ASException>();
			try {
				connection.Open();
				DBCommand command = new DBCommand();
				if (quick) {
					command.CommandText = "SELECT [Time] FROM Exception WHERE Instrument = @Instrument";
				} else {
					command.CommandText = "SELECT [Time], Message, Address FROM Exception WHERE Instrument = @Instrument";
				}
				command.AddParameter("@Instrument", instrumentId);
				DBReader reader = connection.ExecuteReader(command);
				ASException change;
				while (reader.Read()) {
					if (quick) {
						change = new ASException(reader.GetDateTime(0));
					} else {
						change = new ASException(reader.GetDateTime(0), reader.GetString(1), reader.GetString(2));
					}
					if (!returnList.Contains(change)) {
						returnList.Add(change);
					}
				}
				reader.Close();
				reader.Dispose();
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
			}
			return returnList;
		}

		/// <summary>
		/// Finds the instrument by serial, then loads its full measurements, limited to the
		/// instrument's stored start and end when both are set. An unknown serial gives ID 0, which
		/// matches no rows.
		/// </summary>
		public static List<ASMeasurement> LoadMeasurements(GoldfishCore core, string instrument)
		{
			DBConnection connection = core.AuditStoreDatabase;
			try {
				connection.Open();
				DateTime? start, end;
				// FindInstrument needs the connection already open; the private overload then
				// opens and closes it again itself.
				int instrumentId = FindInstrument(instrument, connection, out start, out end);
				return LoadMeasurements(connection, instrumentId, false, start, end);
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
				connection.Dispose();
			}
			// Reached only when a DBException was swallowed, so the caller gets an empty list and
			// not an exception.
			return new List<ASMeasurement>();
		}

		/// <summary>
		/// Same flow as the public LoadMeasurements, for calibrations.
		/// </summary>
		public static List<ASCalibration> LoadCalibrations(GoldfishCore core, string instrument)
		{
			DBConnection connection = core.AuditStoreDatabase;
			try {
				connection.Open();
				DateTime? start, end;
				int instrumentId = FindInstrument(instrument, connection, out start, out end);
				return LoadCalibrations(connection, instrumentId, false, start, end);
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
				connection.Dispose();
			}
			return new List<ASCalibration>();
		}

		/// <summary>
		/// Returns 0 and null bounds when no instrument has this serial. The caller must have
		/// opened the connection, and a DBException is not caught here.
		/// </summary>
		private static int FindInstrument(string instrument, DBConnection connection, out DateTime? start, out DateTime? end)
		{
			int instrumentId = 0;
			start = null;
			end = null;
			DBCommand command = new DBCommand();
			command.CommandText = "SELECT ID, Start, [End] FROM Instrument WHERE Serial = @Serial";
			command.AddParameter("@Serial", instrument);
			DBReader reader = connection.ExecuteReader(command);
			// Only the first row is used if several instruments share a serial.
			if (reader.Read()) {
				instrumentId = reader.GetInt(0);
				// A NULL column leaves that bound null, which the callers treat as no range.
				if (!(reader[1] is DBNull)) {
					start = reader.GetDateTime(1);
				}
				if (!(reader[2] is DBNull)) {
					end = reader.GetDateTime(2);
				}
			}
			reader.Close();
			reader.Dispose();
			return instrumentId;
		}

		/// <summary>
		/// Returns the serial of every instrument row, or the rows read before a DBException.
		/// </summary>
		public static List<string> LoadInstruments(GoldfishCore core)
		{
			DBConnection connection = core.AuditStoreDatabase;
			List<string> returnList = new List<string>();
			try {
				connection.Open();
				DBCommand command = new DBCommand();
				command.CommandText = "SELECT Serial FROM Instrument";
				DBReader reader = connection.ExecuteReader(command);
				while (reader.Read()) {
					returnList.Add(reader.GetString(0));
				}
				reader.Close();
				reader.Dispose();
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
				connection.Dispose();
			}
			return returnList;
		}

		/// <summary>
		/// Finds the instrument by CPU id and updates its latest serial, type and range. If no row
		/// matches, it inserts a new one and returns the new ID. Unlike the other database methods,
		/// a DBException here is wrapped and thrown.
		/// </summary>
		private int StoreInstrument(DBConnection connection, DateTime? start, DateTime? end)
		{
			int returnId = 0;
			try {
				connection.Open();
				DBCommand command = new DBCommand();
				// The CPU id comes from originalHeader, which capability changes do not alter, so
				// the same chip keeps matching one row after a serial change.
				command.CommandText = "SELECT ID FROM Instrument WHERE CPU = @CPU";
				command.AddParameter("@CPU", originalHeader.CpuId);
				DBReader reader = connection.ExecuteReader(command);
				if (reader.Read()) {
					returnId = reader.GetInt(0);
					reader.Close();
					reader.Dispose();
					command = new DBCommand();
					// On update only the serial, type and range change; the first-recorded fields
					// stay as they were inserted.
					command.CommandText = "UPDATE Instrument SET Serial = @Serial, Type = @Type, Start = @Start, [End] = @End";
					command.CommandText += " WHERE ID = @ID";
					if (start.HasValue) {
						command.AddParameter("@Start", start.Value);
					} else {
						// No value is passed to the parameter when there is no bound.
						command.AddParameter("@Start", null);
					}
					if (end.HasValue) {
						command.AddParameter("@End", end.Value);
					} else {
						command.AddParameter("@End", null);
					}
					command.AddParameter("@Serial", updatedHeader.serial);
					command.AddParameter("@Type", updatedHeader.instType);
					command.AddParameter("@ID", returnId);
					connection.Execute(command);
				} else {
					reader.Close();
					reader.Dispose();
					command = new DBCommand();
					// The Original and creation fields come from originalHeader, while Serial and
					// Type come from updatedHeader.
					command.CommandText = "INSERT INTO Instrument (Serial, Type, CPU, OriginalType, OriginalSerial, CreationDate, BoardRevision, Version, Capabilities, Start, [End])";
					command.CommandText += " VALUES (@Serial, @Type, @CPU, @OriginalType, @OriginalSerial, @CreationDate, @BoardRevision, @Version, @Capabilities, @Start, @End)";
					command.AddParameter("@OriginalType", originalHeader.instType);
					command.AddParameter("@OriginalSerial", originalHeader.serial);
					command.AddParameter("@CPU", originalHeader.CpuId);
					command.AddParameter("@CreationDate", originalHeader.CreationDate);
					command.AddParameter("@BoardRevision", originalHeader.boardRev);
					command.AddParameter("@Version", originalHeader.FirmwareVersion.ToString());
					command.AddParameter("@Capabilities", StructToBytes(originalHeader.capabilities));
					if (start.HasValue) {
						command.AddParameter("@Start", start.Value);
					} else {
						command.AddParameter("@Start", null);
					}
					if (end.HasValue) {
						command.AddParameter("@End", end.Value);
					} else {
						command.AddParameter("@End", null);
					}
					command.AddParameter("@Serial", updatedHeader.serial);
					command.AddParameter("@Type", updatedHeader.instType);
					// The new ID is read back only when exactly one row was inserted; otherwise 0
					// is returned.
					if (connection.Execute(command) == 1) {
						command = new DBCommand();
						// This reads the identity value last created on this connection, which is
						// why it runs on the same connection right after the insert.
						command.CommandText = "SELECT @@IDENTITY";
						reader = connection.ExecuteReader(command);
						if (reader.Read()) {
							returnId = reader.GetInt(0);
						}
						reader.Close();
						reader.Dispose();
					}
				}
			}
			catch (DBException ex) {
				// Store calls this before writing any record, so this failure stops the whole
				// store.
				throw new Exception("Cannot store instrument", ex);
			}
			finally {
				connection.Close();
			}
			return returnId;
		}

		/// <summary>
		/// Checks if a persisted measurement exists how can be mapped into the store.
		/// </summary>
		/// <param name="instrument">String instrument serial number</param>
		/// <param name="time">DateTime measurement start time</param>
		/// <param name="duration">TimeSpan measurement duration</param>
		/// <returns>The persisted measurement if it exists or null if it does not.</returns>
		public static Nullable<ASMeasurement> CheckMeasurement(GoldfishCore core, string instrument, DateTime time, TimeSpan duration)
		{
			// Returns null when the instrument is unknown, when its stored range is incomplete,
			// when time lies outside that range, when no row matches, or when a DBException
			// occurs.
			DBConnection connection = core.AuditStoreDatabase;
			try {
				connection.Open();
				DateTime? start, end;
				int instrumentId = FindInstrument(instrument, connection, out start, out end);
				if (instrumentId == 0) {
					return null;
				}

				// Both bounds must be set; a missing one ends the check with null.
				if (start.HasValue && end.HasValue) {
					if (time < start.Value || time > end.Value) {
						// The saved measurement does not overlap the time frame of the opened file.
						return null;
					}
				} else {
					// Just forget it if the times are not set.
					return null;
				}
				
				List<ASMeasurement> measurements = new List<ASMeasurement>();

				DBCommand command = new DBCommand();
				// The match is on the exact start time; duration is used only to choose among
				// several rows.
				command.CommandText = "SELECT StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags FROM Measurement WHERE Instrument = @Instrument AND StartTime = @StartTime";
				command.AddParameter("@Instrument", instrumentId);
				command.AddParameter("@StartTime", time);
				DBReader reader = connection.ExecuteReader(command);
				while (reader.Read()) {
					measurements.Add(new ASMeasurement(reader.GetDateTime(0), reader.GetInt(1), reader.GetFloat(2), reader.GetFloat(3), reader.GetFloat(4), reader.GetFloat(5), reader.GetFloat(6), (byte)reader.GetByte(7)));
				}
				reader.Close();
				reader.Dispose();
				// With one row it is returned whatever its duration.
				if (measurements.Count == 1) {
					return measurements[0];
				} else if (measurements.Count > 1) {
					// When there are many records at the same time, prefer the one with a matching duration.
					Nullable<ASMeasurement> match = measurements[0];
					for (int measIndex = 1; measIndex < measurements.Count; ++measIndex) {
						// Durations are compared in whole seconds, so 3600.4 s and 3600 s match.
						// If none match, the first row is kept.
						if ((int)measurements[measIndex].Duration.TotalSeconds == (int)duration.TotalSeconds) {
							match = measurements[measIndex];
							break;
						}
					}
					return match;
				}
				return null;
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
				connection.Dispose();
			}
			// Reached only after a swallowed DBException.
			return null;
		}

		/// <summary>
		/// Checks if a persisted calibration exists how can be mapped into the store.
		/// </summary>
		/// <param name="instrument">String instrument serial number</param>
		/// <param name="time">DateTime calibration time</param>
		/// <returns>The persisted calibration if it exists or null if it does not.</returns>
		public static Nullable<ASCalibration> CheckCalibration(GoldfishCore core, string instrument, DateTime time)
		{
			// The same checks as CheckMeasurement; when several rows share the time, the first one
			// read is returned.
			DBConnection connection = core.AuditStoreDatabase;
			try {
				connection.Open();
				DateTime? start, end;
				int instrumentId = FindInstrument(instrument, connection, out start, out end);
				if (instrumentId == 0) {
					return null;
				}

				if (start.HasValue && end.HasValue) {
					if (time < start.Value || time > end.Value) {
						// The saved calibration does not overlap the time frame of the opened file.
						return null;
					}
				} else {
					// Just forget it if the times are not set.
					return null;
				}

				List<ASCalibration> calibrations = new List<ASCalibration>();

				DBCommand command = new DBCommand();
				command.CommandText = "SELECT [Time], Level, Offset FROM Calibration WHERE Instrument = @Instrument AND [Time] = @Time";
				command.AddParameter("@Instrument", instrumentId);
				command.AddParameter("@Time", time);
				DBReader reader = connection.ExecuteReader(command);
				while (reader.Read()) {
					calibrations.Add(new ASCalibration(reader.GetDateTime(0), reader.GetFloat(1), reader.GetFloat(2)));
				}
				reader.Close();
				reader.Dispose();
				if (calibrations.Count == 1) {
					return calibrations[0];
				} else if (calibrations.Count > 1) {
					return calibrations[0];
				}
				return null;
			}
			catch (DBException) {
			}
			finally {
				connection.Close();
				connection.Dispose();
			}
			return null;
		}

		/// <summary>
		/// Receives a whole percentage from 0 to 100 during Store.
		/// </summary>
		public delegate void StoreProgressDelegate(int progress);

		public static bool AlmostEqual(float a, float b)
		{
			// The tolerance is 0.015, so 84.50 and 84.51 are equal but 84.50 and 84.52 are not. A
			// NaN on either side is never equal.
			return Math.Abs(a - b) <= 0.015;
		}
	}
}
