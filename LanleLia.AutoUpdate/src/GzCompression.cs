/*
 * Packs files into a single archive and unpacks it again. Compress writes one record per file: the
 * ASCII name, the two-byte newline separator, an 8-byte length, then the data. The data is
 * gzip-compressed for every file except one named ".version", which is stored as plain ASCII text.
 * Extract reads the same layout back into a target directory, so both methods must agree on the
 * separator, the length width and the ".version" special case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace LanleLia.AutoUpdate
{
    public static class GzCompression
    {
        /// <summary>
        /// Ends each entry name. Because of this, a name that contains two newlines in a row would
        /// be split early on extraction.
        /// </summary>
        private static readonly byte[] SEPERATOR = Encoding.ASCII.GetBytes("\n\n"); 

        /// <summary>
        /// Replaces any existing archive. Files are stored in the order given.
        /// </summary>
        public static void Compress(string dir, string[] files, string archive)
        {
            if (File.Exists(archive))
            {
                File.Delete(archive);
            }

            BufferedStream output = new BufferedStream(File.OpenWrite(archive));

            foreach (string file in files)
            {
                string localName = file;
                // Only a plain prefix match is done, so dir should end with a separator. For
                // example, dir "C:\app\" turns "C:\app\bin\a.dll" into "bin\a.dll", while dir
                // "C:\app" would leave "\bin\a.dll".
                if (file.StartsWith(dir))
                {
                    localName = file.Remove(0, dir.Length);
                }

                byte[] localNameBytes = Encoding.ASCII.GetBytes(localName);
                output.Write(localNameBytes, 0, localNameBytes.Length);
                output.Write(SEPERATOR, 0, SEPERATOR.Length);

                //check if this file a version file...
                if (localName == ".version")
                {
                    string versionString = File.ReadAllText(file);
                    byte[] fileBytes = Encoding.ASCII.GetBytes(versionString);

                    // The length is written as an Int64, so it always takes 8 bytes, which matches
                    // the 8-byte read in Extract.
                    byte[] length = BitConverter.GetBytes((Int64)fileBytes.Length);
                    output.Write(length, 0, length.Length);
                    output.Write(fileBytes, 0, fileBytes.Length);
                }
                else
                {
                    MemoryStream mem = new MemoryStream();
                    // The last argument keeps mem open, so the compressed bytes can still be read
                    // after the gzip stream is closed.
                    GZipStream compressedZipStream = new GZipStream(mem, CompressionMode.Compress, true);

                    FileStream input = File.OpenRead(file);
                    byte[] fileBytes = new byte[input.Length];
                    input.Read(fileBytes, 0, fileBytes.Length);
                    input.Close();
                    input.Dispose();

                    compressedZipStream.Write(fileBytes, 0, fileBytes.Length);
                    // Closing the gzip stream flushes the final compressed block into mem. The
                    // length must be read only after this, or the data would be cut short.
                    compressedZipStream.Close();
                    compressedZipStream.Dispose();
                    mem.Seek(0, SeekOrigin.Begin);

                    byte[] length = BitConverter.GetBytes(mem.Length);
                    output.Write(length, 0, length.Length);
                    mem.WriteTo(output);
                }
            }

            output.Close();
            output.Dispose();
        }

        /// <summary>
        /// Entry names are simply appended to dir, so dir must use the same trailing-separator
        /// convention that Compress used.
        /// </summary>
        public static void Extract(string dir, string archive)
        {
            BufferedStream input = new BufferedStream(File.OpenRead(archive));
            List<byte> fileNameBytes = new List<byte>();

            int b = input.ReadByte();
            while (b >= 0)
            {
                if (b == SEPERATOR[0])
                {
                    // A single newline that is not followed by a second one is treated as part of
                    // the name.
                    if (input.ReadByte() == SEPERATOR[1])
                    {
                        // This only allocates an 8-byte buffer, which is then filled with the
                        // stored length.
                        byte[] length = BitConverter.GetBytes((Int64)0);
                        input.Read(length, 0, length.Length);

                        byte[] compressedData = new byte[BitConverter.ToInt64(length, 0)];
                        input.Read(compressedData, 0, compressedData.Length);

                        string file = dir + Encoding.ASCII.GetString(fileNameBytes.ToArray());

                        // Builds the normalised target root with exactly one trailing separator.
                        // An empty dir stands for the current directory.
                        string root = Path.GetFullPath(dir.Length > 0 ? dir : ".").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        // Rejects entries that resolve outside the root. For example, the name
                        // "..\x" under "C:\app\" resolves to "C:\x" and causes an exception. Any
                        // entries written before that point stay on disk.
                        if (!Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            input.Close();
                            throw new InvalidDataException("Archive entry is outside the target directory.");
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(file));

                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                        BufferedStream output = new BufferedStream(File.OpenWrite(file));

                        // Matches the ".version" branch in Compress, which stored this entry
                        // uncompressed.
                        if (Encoding.ASCII.GetString(fileNameBytes.ToArray()) == ".version")
                        {
                            output.Write(compressedData, 0, compressedData.Length);
                            output.Close();
                            output.Dispose();
                        }
                        else
                        {
                            GZipStream compressedZipStream = new GZipStream(new MemoryStream(compressedData), CompressionMode.Decompress);

                            byte[] buffer = new byte[1024];

                            int bytes = compressedZipStream.Read(buffer, 0, buffer.Length);
                            while (bytes > 0)
                            {
                                output.Write(buffer, 0, bytes);
                                bytes = compressedZipStream.Read(buffer, 0, buffer.Length);
                            }

                            output.Close();
                            output.Dispose();

                            compressedZipStream.Close();
                            compressedZipStream.Dispose();
                        }
                        // Resets the name buffer so that the next record's name starts empty.
                        fileNameBytes = new List<byte>();
                    }
                    else
                    {
                        fileNameBytes.Add((byte)b);
                    }
                }
                else
                {
                    fileNameBytes.Add((byte)b);
                }

                b = input.ReadByte();
            }

            input.Close();
            input.Dispose();
        }
    }
}
