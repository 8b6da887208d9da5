/*
 * Stores audio files either as loose files in a shared folder or as entries in one zip archive,
 * chosen by a settings string kept in the database under "AudioStorage". The database constructor
 * parses that string and falls back to the shared folder when the archive is missing or read-only.
 * In archive modes a caller needs Open before Add, Exists, GetStream or Export, and Close
 * afterwards. Open takes a static lock for that whole session, and Close saves the archive,
 * deletes the added source files and releases the lock. ChangeMode and Create build an archive and
 * write the new settings string back to the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Threading;

using Ionic.Zip;
using Ionic.Zlib;

using NAudio.Wave;

using LanleLia.Data;
using LanleLia.ErrorReporter;
using LanleLia.Squid.Database;

namespace LanleLia.Audio
{
	public class AudioManager
	{
		public class AMSettings
		{
			public AudioStorageMode Mode { get; set; }
			public bool IsCompressed { get; set; }
			public string Path { get; set; }

			/// <summary>
			/// An empty string or "SharedFolder" selects sharedPath. Any string starting with
			/// "LocalPath" derives the archive from the database location. Anything else is an
			/// exact path taken from the text before the first ';'. For example,
			/// "D:\a.zip;Compress" gives ExactPath, Path "D:\a.zip" and compressed.
			/// </summary>
			public static AMSettings Parse(string setting, string sharedPath, string databasePath)
			{
				AMSettings result = new AMSettings();

				if (setting == "" || setting == "SharedFolder")
				{
					result.Mode = AudioStorageMode.SharedFolder;
					result.Path = sharedPath;
					result.IsCompressed = false;
				}
				else if (setting.StartsWith("LocalPath"))
				{
					result.Mode = AudioStorageMode.LocalPath;
					// The archive sits beside the database with the extension swapped, so
					// "C:\data\proj.db" gives "C:\data\proj.crnta".
					result.Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(databasePath), System.IO.Path.GetFileNameWithoutExtension(databasePath) + ".crnta");
					result.IsCompressed = setting.EndsWith(";Compress");
				}
				else
				{
					result.Mode = AudioStorageMode.ExactPath;
					result.Path = setting.Split(';')[0];
					result.IsCompressed = setting.EndsWith(";Compress");
				}
				
				return result;
			}

			/// <summary>
			/// Produces the string Parse reads back. For LocalPath only the word is stored, because
			/// Parse recomputes the path from the database file.
			/// </summary>
			public override string ToString()
			{
				string result;
				switch (Mode)
				{
					// Mode values outside the enum serialize as SharedFolder.
					default:
					case AudioStorageMode.SharedFolder:
						result = "SharedFolder";
						break;
					case AudioStorageMode.LocalPath:
						result = "LocalPath";
						break;
					case AudioStorageMode.ExactPath:
						result = Path;
						break;
				}
				if (IsCompressed)
					result += ";Compress";

				Contract.Ensures(Contract.Result<string>() != null);
				return result;
			}
		}

		public enum AudioStorageMode
		{
			SharedFolder,
			LocalPath,
			ExactPath
		}

		public AMSettings Settings { get; set; }

		public AudioManager(string sharedPath)
		{
			Settings = new AMSettings();
			Settings.Mode = AudioStorageMode.SharedFolder;
			Settings.Path = sharedPath;
			Settings.IsCompressed = false;
		}

		public AudioManager(string sharedPath, DBConnection database)
		{
			// The settings string is read from the database's info table and interpreted by Parse.
			Settings = AMSettings.Parse(database.GetInfo("AudioStorage"), sharedPath, database.DatabaseFile);

			switch (Settings.Mode)
			{
				case AudioStorageMode.SharedFolder:
					// Location is shared folder give it a go
					if (!Directory.Exists(Settings.Path))
						throw new IOException("Shared Audio Folder Not Found!");
					break;
				case AudioStorageMode.LocalPath:
				case AudioStorageMode.ExactPath:
					// Could be zip file open it...
					FileInfo fi = new FileInfo(Settings.Path);
					// The fallback switches to sharedPath uncompressed without checking that the
					// shared folder exists.
					if (!fi.Exists || fi.IsReadOnly)
					{
						ErrorLogger.Information("AudioManager", "AudioManager", "Cannot find zip file or it is read-only.");
						// Lets fall back on shared folder mode if possible
						Settings.Mode = AudioStorageMode.SharedFolder;
						Settings.Path = sharedPath;
						Settings.IsCompressed = false;
					}
					break;
			}
		}

		/// <summary>
		/// Static, so it is shared by every instance: only one AudioManager in the process can hold
		/// any archive open at a time, whatever its path.
		/// </summary>
		static object zipLock = new object();

		ZipFile zipFile;
		/// <summary>
		/// Source paths added to the archive since Open, deleted by Close after the archive is
		/// saved.
		/// </summary>
		List<string> recentlyAdded;

		/// <summary>
		/// Reads the existing archive, always writes Zip64 and sets the deflate level from
		/// IsCompressed. IO and access errors are logged and rethrown as an IOException wrapping
		/// the original.
		/// </summary>
		private ZipFile InitZipFile()
		{
			try
			{
				ZipFile file = ZipFile.Read(Settings.Path);
				file.CompressionMethod = CompressionMethod.Deflate;
				file.UseZip64WhenSaving = Zip64Option.Always;
				if (Settings.IsCompressed)
					file.CompressionLevel = CompressionLevel.Default;
				else
					file.CompressionLevel = CompressionLevel.None;
				return file;
			}
			catch (IOException ex)
			{
				ErrorLogger.Exception(ex, "Problem loading zip file.");
				throw new IOException("Cannot initialise audio manager!", ex);
			}
			catch (UnauthorizedAccessException ex)
			{
				ErrorLogger.Exception(ex, "Problem loading zip file.");
				throw new IOException("Cannot initialise audio manager!", ex);
			}
		}

		/// <summary>
		/// Does nothing in shared folder mode or when already open. The lock is held from here
		/// until Close, and Monitor.Exit must run on the owning thread, so Open and Close belong on
		/// the same thread.
		/// </summary>
		public void Open()
		{
			if (Settings.Mode != AudioStorageMode.SharedFolder && zipFile == null)
			{
				// Waits up to one minute for another session to close before giving up.
				if (!Monitor.TryEnter(zipLock, TimeSpan.FromMinutes(1)))
					throw new TimeoutException("Failed to get lock! Cannot use zip file.");
				try
				{
					zipFile = InitZipFile();
				}
				catch
				{
					// Releases the lock when loading fails, so a failed Open does not block later
					// callers.
					Monitor.Exit(zipLock);
					throw;
				}
				recentlyAdded = new List<string>();
			}
		}

		/// <summary>
		/// In shared folder mode the file is moved, so the source disappears at once. In archive
		/// mode it is added at the root and the source stays on disk until Close has saved the
		/// archive.
		/// </summary>
		public void Add(string filePath)
		{
			if (Settings.Mode == AudioStorageMode.SharedFolder)
			{
				File.Move(filePath, Path.Combine(Settings.Path, Path.GetFileName(filePath)));
			}
			else
			{
				zipFile.AddFile(filePath, "/");
				recentlyAdded.Add(filePath);
			}
		}

		public bool Exists(AudioSnippet snippet)
		{
			return Exists(snippet.FileName);
		}

		/// <summary>
		/// Archive lookups match the entry name exactly as stored at the root.
		/// </summary>
		public bool Exists(string fileName)
		{
			if (Settings.Mode == AudioStorageMode.SharedFolder)
			{
				return File.Exists(Path.Combine(Settings.Path, fileName));
			}
			else
			{
				return zipFile.ContainsEntry(fileName);
			}
		}

		public T GetStream<T>(AudioSnippet snippet, bool seekable = false) where T : WaveStream, new()
		{
			return GetStream<T>(snippet.FileName, seekable);
		}

		/// <summary>
		/// Builds T with its parameterless constructor and opens it on the file or archive entry.
		/// With seekable set, the entry reader is wrapped in SeekableBufferedStream for consumers
		/// that need to seek.
		/// </summary>
		public T GetStream<T>(string fileName, bool seekable = false) where T : WaveStream, new()
		{
			var result = new T();
			if (Settings.Mode == AudioStorageMode.SharedFolder)
			{
				// Uses a 1 MB buffer and a sequential-scan hint, and FileShare.Read lets other
				// readers open the same file.
				result.Open(new FileStream(Path.Combine(Settings.Path, fileName), FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan));
			}
			else
			{
				if (seekable)
					result.Open(new SeekableBufferedStream(zipFile[fileName].OpenReader()));
				else
					result.Open(zipFile[fileName].OpenReader());
			}
			return result;
		}

		public void Export(AudioSnippet snippet, string outputFile)
		{
			Export(snippet.FileName, outputFile);
		}

		/// <summary>
		/// Overwrites outputFile in both modes: File.Copy is told to overwrite and File.Create
		/// truncates.
		/// </summary>
		public void Export(string fileName, string outputFile)
		{
			if (Settings.Mode == AudioStorageMode.SharedFolder)
			{
				File.Copy(Path.Combine(Settings.Path, fileName), outputFile, true);
			}
			else
			{
				using (Ionic.Crc.CrcCalculatorStream s = zipFile[fileName].OpenReader())
				using (FileStream fs = File.Create(outputFile))
					s.CopyTo(fs);
			}
		}

		/// <summary>
		/// Matches the condition in Open, so in archive mode a call without a successful Open does
		/// nothing.
		/// </summary>
		public void Close()
		{
			if (Settings.Mode != AudioStorageMode.SharedFolder && zipFile != null)
			{
				zipFile.Save();
				// IO and access errors are swallowed, so files that cannot be deleted simply stay
				// on disk.
				foreach (var item in recentlyAdded)
				{
					try
					{
						File.Delete(item);
					}
					catch (IOException)
					{
						continue;
					}
					catch (UnauthorizedAccessException) { continue; }
				}
				recentlyAdded = null;
				zipFile.Dispose();
				zipFile = null;
				Monitor.Exit(zipLock);
			}
		}

		/// <summary>
		/// Only moves from the shared folder into an archive. Each Filename in the Audio table is
		/// reduced to its file name; missing, read-only or duplicate files are logged and skipped.
		/// A DBException is logged, not rethrown, and the connection is closed and disposed in
		/// every case.
		/// </summary>
		public static void ChangeMode(AMSettings oldSettings, AMSettings newSettings, DBConnection database, Action<double> progress = null)
		{
			if (oldSettings.Mode != AudioStorageMode.SharedFolder)
				throw new InvalidOperationException("When changing mode old setting must be SharedFolder.");
			if (newSettings.Mode == AudioStorageMode.SharedFolder)
				throw new InvalidOperationException("When changing mode new setting must be LocalPath or ExactPath.");

			try
			{
				database.Open();

				ZipFile newZip = new ZipFile(newSettings.Path);
				newZip.CompressionMethod = CompressionMethod.Deflate;
				newZip.UseZip64WhenSaving = Zip64Option.Always;

				if (progress != null)
				{
					newZip.SaveProgress += new EventHandler<SaveProgressEventArgs>((x, y) => 
						{
							if (y.EventType == ZipProgressEventType.Saving_BeforeWriteEntry || y.EventType == ZipProgressEventType.Saving_AfterWriteEntry)
							{
								// we are saving...
								double percent = ((double)y.EntriesSaved / (double)y.EntriesTotal) * 100;
								progress(percent);
							}
						});
				}

				if (newSettings.IsCompressed)
					newZip.CompressionLevel = CompressionLevel.Default;
				else
					newZip.CompressionLevel = CompressionLevel.None;

				DBCommand cmd = new DBCommand("SELECT Filename FROM Audio");

				DBReader reader = database.ExecuteReader(cmd);

				List<string> toDelete = new List<string>();
				while (reader.Read())
				{
					// Get filename
					string current = Path.GetFileName(reader.GetString(0));
					// Find in old dir
					string path = Path.Combine(oldSettings.Path, current);
					
					FileInfo fi = new FileInfo(path);
					// Check exists
					if (!fi.Exists || fi.IsReadOnly)
					{
						ErrorLogger.Information("AudioManager", "ChangeMode", "File not found!: " + current);
						continue;
					}
					// Check not already added!
					if (newZip.ContainsEntry(current))
					{
						ErrorLogger.Information("AudioManager", "ChangeMode", "File already in zip!: " + current);
						continue;
					}

					// Add to zip in new folder
					newZip.AddFile(path, "/");
					// Originals are deleted only after the archive is saved and the setting
					// updated, so any failure before that leaves them in place.
					toDelete.Add(path);
				}
				// Save zip
				newZip.Save();

				newZip.Dispose();

				// Update database setting
				DBCommand cmd2 = new DBCommand("UPDATE Info SET Value = @Value WHERE Name = 'AudioStorage'");
				cmd2.AddParameter("@Value", newSettings.ToString());
				database.Execute(cmd2);

				// Remove old files
				foreach (var item in toDelete)
				{
					try
					{
						File.Delete(item);
					}
					catch (IOException)
					{
						continue;
					}
					catch (UnauthorizedAccessException) { continue; }
				}
			}
			catch (DBException ex)
			{
				ErrorLogger.Exception(ex, "Database error when changing storage mode.");
			}
			finally
			{
				database.Close();
				database.Dispose();
			}
		}

		/// <summary>
		/// Writes an empty archive with the chosen compression and stores the settings string. Like
		/// ChangeMode, it logs a DBException and always closes and disposes the connection.
		/// </summary>
		public static void Create(AMSettings settings, DBConnection database)
		{
			try
			{
				database.Open();

				using (ZipFile newZip = new ZipFile(settings.Path))
				{
					newZip.CompressionMethod = CompressionMethod.Deflate;
					newZip.UseZip64WhenSaving = Zip64Option.Always;

					if (settings.IsCompressed)
						newZip.CompressionLevel = CompressionLevel.Default;
					else
						newZip.CompressionLevel = CompressionLevel.None;

					// Save zip
					newZip.Save();
				}

				// Update database setting
				DBCommand cmd2 = new DBCommand("UPDATE Info SET Value = @Value WHERE Name = 'AudioStorage'");
				cmd2.AddParameter("@Value", settings.ToString());
				database.Execute(cmd2);
			}
			catch (DBException ex)
			{
				ErrorLogger.Exception(ex, "Database error when changing storage mode.");
			}
			finally
			{
				database.Close();
				database.Dispose();
			}
		}
	}
}
