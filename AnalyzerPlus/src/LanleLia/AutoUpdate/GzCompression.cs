using System;
using System.IO;
using System.Collections.Generic;

namespace LanleLia.AutoUpdate
{
	/// <summary>
	/// Compression/decompression
	/// </summary>
	public static class GzCompression
	{
		/// <summary>
		/// Compress a set of files into an archive
		/// </summary>
		/// <param name="dir">Directory to compress</param>
		/// <param name="files">Paths to all the files to compress</param>
		/// <param name="archive">Path to the archive to compress to</param>
		public static void Compress(string dir, string[] files, string archive)
		{
			System.IO.Compression.GZipStream gz;
			MemoryStream mem;
			byte[] data;
			byte[] name;
			byte[] length;
			FileStream fs;

			// The old archive is deleted first because File.OpenWrite does not truncate. Leftover
			// bytes at the end would otherwise be read as extra entries.
			if (File.Exists(archive))
			{
				File.Delete(archive);
			}

			BufferedStream destination = new BufferedStream(File.OpenWrite(archive));


			foreach (string f in files)
			{
				// Remove the initial directory from the filename
				string relativeName = f;
				// The prefix test is case-sensitive and plain text. Files outside dir keep their
				// full path as the entry name.
				if (f.StartsWith(dir))
				{
					relativeName = f.Remove(0, dir.Length);
				}
				// Add the relative filename to the stream
				name = System.Text.Encoding.ASCII.GetBytes(relativeName);
				// Entry layout is ASCII name, then "\n\n", then an 8-byte length, then the
				// payload. For example, "a.txt" compressed to 30 bytes takes 5+2+8+30 = 45 bytes.
				// Names must not contain a double newline or non-ASCII characters.
				destination.Write(name, 0, name.Length);
				// Write a separator then the length and data
				destination.Write(SEPERATOR, 0, SEPERATOR.Length);
				// The version file is stored uncompressed so it can be read without decompressing.
				// Extract treats it the same way based on its name.
				if (relativeName == ".version")
				{
					string ver = File.ReadAllText(f);
					byte[] verBytes = System.Text.Encoding.ASCII.GetBytes(ver);
					byte[] lenBytes = BitConverter.GetBytes((long)verBytes.Length);
					destination.Write(lenBytes, 0, lenBytes.Length);
					destination.Write(verBytes, 0, verBytes.Length);
				}
				else
				{
					// Fill a memory stream with the GZip output
					mem = new MemoryStream();
					// leaveOpen is true, so closing the GZip stream flushes its trailer into mem
					// without disposing mem.
					gz = new System.IO.Compression.GZipStream(mem, System.IO.Compression.CompressionMode.Compress, true);
					fs = File.OpenRead(f);
					data = new byte[fs.Length];
					fs.Read(data, 0, (int)fs.Length);
					fs.Close();
					fs.Dispose();
					gz.Write(data, 0, data.Length);
					gz.Close();
					gz.Dispose();

					// write the compressed data
					mem.Seek(0, SeekOrigin.Begin);
					// The length is the compressed size, written as a 64-bit long, which is what
					// Extract reads back.
					length = BitConverter.GetBytes(mem.Length);
					destination.Write(length, 0, length.Length);
					mem.WriteTo(destination);
				}
			}
			destination.Close();
			destination.Dispose();
		}

		/// <summary>
		/// Decompress an archive into a folder
		/// </summary>
		/// <param name="dir">Directory to extract the archive to</param>
		/// <param name="archive">Path to the archive to decompress</param>
		public static void Extract(string dir, string archive)
		{
			BufferedStream bf = new BufferedStream(File.OpenRead(archive));
			System.IO.Compression.GZipStream gz;
			byte[] data;
			List<byte> name = new List<byte>();
			BufferedStream output;
			bool read;

			int b = bf.ReadByte();
			while (b >= 0)
			{
				// A lone '\n' that is not followed by a second one is dropped from the name, along
				// with the byte read after it.
				if (b == SEPERATOR[0] && bf.ReadByte() == SEPERATOR[1])
				{
					// Seperator found; extract the name from the buffer, then the file
					byte[] length = BitConverter.GetBytes(0L);
					bf.Read(length, 0, length.Length);
					// The length comes straight from the archive. A corrupt value can cause a huge
					// allocation or a short read.
					data = new byte[BitConverter.ToInt64(length, 0)];
					bf.Read(data, 0, data.Length);

					string filename = dir + System.Text.Encoding.ASCII.GetString(name.ToArray());
					// This refuses entry names such as "..\x" that would resolve outside the
					// target directory. The archive is closed before throwing.
					if (!IsInsideDirectory(dir, filename))
					{
						bf.Close();
						bf.Dispose();
						throw new InvalidDataException("Archive entry '" + filename + "' lies outside the extraction directory.");
					}
					System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filename));
					if (File.Exists(filename))
					{
						File.Delete(filename);
					}
					output = new BufferedStream(File.OpenWrite(filename));
					if (System.Text.Encoding.ASCII.GetString(name.ToArray()) == ".version")
					{
						// Plain text; no extraction necessary
						output.Write(data, 0, data.Length);
						output.Close();
						output.Dispose();
					}
					else
					{
						// Decompress the data and write to file
						gz = new System.IO.Compression.GZipStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
						byte[] zip = new byte[1024];
						read = true;
						while (read)
						{
							int num = gz.Read(zip, 0, zip.Length);
							output.Write(zip, 0, num);
							// The zero-byte write happens before this test and is harmless. A read
							// of 0 means the GZip stream has been fully decompressed.
							if (num <= 0)
							{
								read = false;
							}
						}
						output.Close();
						output.Dispose();

						gz.Close();
						gz.Dispose();
					}

					// A fresh buffer is started so the next entry's name starts empty.
					name = new List<byte>();
				}
				else
				{
					name.Add((byte)b);
				}
				b = bf.ReadByte();
			}
			bf.Close();
			bf.Dispose();
		}

		private static bool IsInsideDirectory(string dir, string path)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
			// The trailing separator stops a sibling folder such as "dir2" from matching the "dir"
			// prefix.
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		private static readonly byte[] SEPERATOR = System.Text.Encoding.ASCII.GetBytes("\n\n");
	}
}
