/*
 * Reads and writes an instrument's settings file as a chunked RIFF-style container with form type
 * "SET ". Each four-character chunk tag maps to a shorter family key and a versioned chunk struct,
 * and the mapping is reversed on write. Loading buffers the whole file in memory and rejects it
 * unless a sum of its 32-bit words matches the stored "chk" chunk. Saving writes twice: first to
 * memory to compute that sum, then to the real stream. Static helpers copy settings files to and
 * from the instrument, post a command into the "cmd" chunk and poll until the instrument clears
 * it, and migrate chunks from an older settings file into a newer one, re-signing the capability
 * chunk when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using LanleLia.Audio;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Chunks live in the base class's chunks collection under family keys such as "gui", "usr" or
    /// "sys". The concrete type stored under a key records which version the file held, and
    /// WriteChunk relies on that type to choose the tag again when saving.
    /// </summary>
    public class SettingsStream : GFWaveStream
    {
        /// <summary>
        /// Instructions the host writes into the "cmd" chunk (see Command and CommandResponse).
        /// The instrument answers 100000 for failed and 100004 for disconnected. StartNoMeasurement
        /// is the restart that brings the instrument back up idle (CR100.CMD_RESOURCE_RESTART).
        /// </summary>
        public enum HostState : uint
        {
            StartNoMeasurement = 5,
            FormatCard = 0x21,
            IsCardConnected = 0x163,
            AreFactorySettingsValid = 0x190,
            ClearMemory = 0x244
        }

        //Unbuffered access to the instrument's file (FILE_FLAG_NO_BUFFERING).
        private const FileOptions NoBuffering = (FileOptions)0x20000000;

        /// <summary>
        /// All three constructors clear AllowCheckBackupHeaders in their bodies, which C# runs
        /// after the base constructor has finished, so anything the base constructor itself reads
        /// happens before the flag is cleared.
        /// </summary>
        public SettingsStream()
        {
            AllowCheckBackupHeaders = false;
        }

        public SettingsStream(string fileName, FileAccess access) : base (fileName, access)
        {
            AllowCheckBackupHeaders = false;
        }

        /// <summary>
        /// The static helpers below use this form, passing FileStreams opened with shared access so
        /// the file can stay open elsewhere while it is read or edited.
        /// </summary>
        public SettingsStream(System.IO.Stream stream) : base (stream)
        {
            AllowCheckBackupHeaders = false;
        }

        /// <summary>
        /// Four-byte form type, padded with a trailing space to the same width as the chunk tags.
        /// </summary>
        protected override string ExpectedFileFormat
        {
            get
            {
                return "SET ";
            }
        }

        /// <summary>
        /// Settings files hold only parameter chunks and no sample data; returning false here pairs
        /// with the empty WriteDataChunkHeader override below.
        /// </summary>
        protected override bool UsesDataChunk
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Maps each recognised tag to a struct read by ReadStruct and stores it under a family
        /// key. Several versions of one block (guia to guif, usra to usre, sysa to sysd, tmra to
        /// tmrc, io a to io d) share one key, so a file is expected to hold at most one tag per
        /// key, and the stored type tells later code which version was found. Recognised tags
        /// return returnVal, which stays false; any other tag goes to base.ReadChunk, whose result
        /// is returned.
        /// </summary>
        protected override bool ReadChunk(System.IO.BinaryReader reader, LanleLia.Audio.WaveStream.ChunkHeader chunkHeader)
        {
            bool returnVal = false;
            if (chunkHeader.chunkName == "guia")
            {
                LanleLia.Goldfish.Stream.GuiAChunk guiA =
                    (LanleLia.Goldfish.Stream.GuiAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.GuiAChunk),
                                                    chunkHeader);
                // All six gui versions land under the same "gui" key; ConvertSettings tests the
                // stored type to tell them apart.
                chunks.Add("gui", guiA);
            }
            else if (chunkHeader.chunkName == "guib")
            {
                LanleLia.Goldfish.Stream.GuiBChunk guiB =
                    (LanleLia.Goldfish.Stream.GuiBChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.GuiBChunk),
                                                    chunkHeader);
                chunks.Add("gui", guiB);
            }
            else if (chunkHeader.chunkName == "guic")
            {
                LanleLia.Goldfish.Stream.GuiCChunk guiC =
                    (LanleLia.Goldfish.Stream.GuiCChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.GuiCChunk),
                                                    chunkHeader);
                chunks.Add("gui", guiC);
            }
            else if (chunkHeader.chunkName == "guid")
            {
                LanleLia.Goldfish.Stream.GuiDChunk guiD =
                    (LanleLia.Goldfish.Stream.GuiDChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.GuiDChunk),
                                                    chunkHeader);
                chunks.Add("gui", guiD);
            }
            else if (chunkHeader.chunkName == "guie")
            {
                LanleLia.Goldfish.Stream.GuiEChunk guiE =
                    (LanleLia.Goldfish.Stream.GuiEChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.GuiEChunk),
                                                    chunkHeader);
                chunks.Add("gui", guiE);
            }
            else if (chunkHeader.chunkName == "guif")
            {
                LanleLia.Goldfish.Stream.GuiFChunk guiF =
                    (LanleLia.Goldfish.Stream.GuiFChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.GuiFChunk),
                                                    chunkHeader);
                chunks.Add("gui", guiF);
            }
            else if (chunkHeader.chunkName == "capa")
            {
                LanleLia.Goldfish.Stream.CapAChunk capA =
                    (LanleLia.Goldfish.Stream.CapAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.CapAChunk),
                                                    chunkHeader);
                chunks.Add("cap", capA);
            }
            else if (chunkHeader.chunkName == "tona")
            {
                LanleLia.Goldfish.Stream.TonAChunk tonA =
                    (LanleLia.Goldfish.Stream.TonAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.TonAChunk),
                                                           chunkHeader);
                chunks.Add("ton", tonA);
            }
            else if (chunkHeader.chunkName == "itia")
            {
                LanleLia.Goldfish.Stream.ItIAChunk itiA =
                    (LanleLia.Goldfish.Stream.ItIAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.ItIAChunk),
                                                           chunkHeader);
                chunks.Add("iti", itiA);
            }
            else if (chunkHeader.chunkName == "iuaa")
            {
                // iuaa and iuba share the IntUserA layout, so only the key keeps them apart;
                // WriteChunk reads that key back to restore the right tag.
                LanleLia.Goldfish.Stream.IntUserA iuA =
                    (LanleLia.Goldfish.Stream.IntUserA)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.IntUserA),
                                                               chunkHeader);
                chunks.Add("iua", iuA);
            }
            else if (chunkHeader.chunkName == "iuba")
            {
                LanleLia.Goldfish.Stream.IntUserA iuB =
                    (LanleLia.Goldfish.Stream.IntUserA)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.IntUserA),
                                                               chunkHeader);
                chunks.Add("iub", iuB);
            }
            else if (chunkHeader.chunkName == "usra")
            {
                LanleLia.Goldfish.Stream.UsrAChunk usrA =
                    (LanleLia.Goldfish.Stream.UsrAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.UsrAChunk),
                                                           chunkHeader);
                chunks.Add("usr", usrA);
            }
            else if (chunkHeader.chunkName == "usrb")
            {
                LanleLia.Goldfish.Stream.UsrBChunk usrB =
                    (LanleLia.Goldfish.Stream.UsrBChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.UsrBChunk),
                                                           chunkHeader);
                chunks.Add("usr", usrB);
            }
            else if (chunkHeader.chunkName == "usrc")
            {
                LanleLia.Goldfish.Stream.UsrCChunk usrC =
                    (LanleLia.Goldfish.Stream.UsrCChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.UsrCChunk),
                                                           chunkHeader);
                chunks.Add("usr", usrC);
            }
            else if (chunkHeader.chunkName == "usrd")
            {
                LanleLia.Goldfish.Stream.UsrDChunk usrD =
                    (LanleLia.Goldfish.Stream.UsrDChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.UsrDChunk),
                                                           chunkHeader);
                chunks.Add("usr", usrD);
            }
            else if (chunkHeader.chunkName == "usre")
            {
                LanleLia.Goldfish.Stream.UsrEChunk usrE =
                    (LanleLia.Goldfish.Stream.UsrEChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.UsrEChunk),
                                                           chunkHeader);
                chunks.Add("usr", usrE);
            }
            else if (chunkHeader.chunkName == "Usrd")
            {
                // String comparison is case-sensitive, so Usrd and Usre are distinct from usrd and
                // usre; they go under a separate "Usr" key so one file can carry both a usr and a
                // Usr block.
                LanleLia.Goldfish.Stream.UsrDChunk usrD =
                    (LanleLia.Goldfish.Stream.UsrDChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.UsrDChunk),
                                                           chunkHeader);
                chunks.Add("Usr", usrD);
            }
            else if (chunkHeader.chunkName == "Usre")
            {
                LanleLia.Goldfish.Stream.UsrEChunk usrE =
                    (LanleLia.Goldfish.Stream.UsrEChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.UsrEChunk),
                                                           chunkHeader);
                chunks.Add("Usr", usrE);
            }
            else if (chunkHeader.chunkName == "clka")
            {
                LanleLia.Goldfish.Stream.ClkAChunk clkA =
                    (LanleLia.Goldfish.Stream.ClkAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.ClkAChunk),
                                                           chunkHeader);
                chunks.Add("clk", clkA);
            }
            else if (chunkHeader.chunkName == "cmda")
            {
                LanleLia.Goldfish.Stream.CmdAChunk cmdA =
                    (LanleLia.Goldfish.Stream.CmdAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.CmdAChunk),
                                                           chunkHeader);
                // This cmd chunk is the one Command writes an instruction into and CommandResponse
                // polls for the instrument's acknowledgement.
                chunks.Add("cmd", cmdA);
            }
            else if (chunkHeader.chunkName == "chka")
            {
                LanleLia.Goldfish.Stream.ChkAChunk chkA =
                    (LanleLia.Goldfish.Stream.ChkAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.ChkAChunk),
                                                           chunkHeader);
                // Holds the stored word sum that ReadHeader compares against ReadCheckSum's
                // result.
                chunks.Add("chk", chkA);
            }
            else if (chunkHeader.chunkName == "sysa")
            {
                LanleLia.Goldfish.Stream.SysAChunk sysA =
                    (LanleLia.Goldfish.Stream.SysAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.SysAChunk),
                                                           chunkHeader);
                chunks.Add("sys", sysA);
            }
            else if (chunkHeader.chunkName == "sysb")
            {
                LanleLia.Goldfish.Stream.SysBChunk sysB =
                    (LanleLia.Goldfish.Stream.SysBChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.SysBChunk),
                                                           chunkHeader);
                chunks.Add("sys", sysB);
            }
            else if (chunkHeader.chunkName == "sysc")
            {
                LanleLia.Goldfish.Stream.SysCChunk sysC =
                    (LanleLia.Goldfish.Stream.SysCChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.SysCChunk),
                                                           chunkHeader);
                chunks.Add("sys", sysC);
            }
            else if (chunkHeader.chunkName == "sysd")
            {
                LanleLia.Goldfish.Stream.SysDChunk sysD =
                    (LanleLia.Goldfish.Stream.SysDChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.SysDChunk),
                                                           chunkHeader);
                chunks.Add("sys", sysD);
            }
            else if (chunkHeader.chunkName == "ln a")
            {
                // Both "ln a" and "ln2a" read as LnAChunk; the keys "ln " (with a trailing space)
                // and "ln2" keep them apart.
                LanleLia.Goldfish.Stream.LnAChunk ln0A =
                    (LanleLia.Goldfish.Stream.LnAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.LnAChunk),
                                                           chunkHeader);
                chunks.Add("ln ", ln0A);
            }
            else if (chunkHeader.chunkName == "ln2a")
            {
                LanleLia.Goldfish.Stream.LnAChunk ln1A =
                    (LanleLia.Goldfish.Stream.LnAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.LnAChunk),
                                                           chunkHeader);
                chunks.Add("ln2", ln1A);
            }
            else if (chunkHeader.chunkName == "tmra")
            {
                LanleLia.Goldfish.Stream.TmrAChunk tmrA =
                    (LanleLia.Goldfish.Stream.TmrAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.TmrAChunk),
                                                           chunkHeader);
                chunks.Add("tmr", tmrA);
            }
            else if (chunkHeader.chunkName == "tmrb")
            {
                LanleLia.Goldfish.Stream.TmrBChunk tmrB =
                    (LanleLia.Goldfish.Stream.TmrBChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.TmrBChunk),
                                                           chunkHeader);
                chunks.Add("tmr", tmrB);
            }
            else if (chunkHeader.chunkName == "tmrc")
            {
                LanleLia.Goldfish.Stream.TmrCChunk tmrC =
                    (LanleLia.Goldfish.Stream.TmrCChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.TmrCChunk),
                                                           chunkHeader);
                chunks.Add("tmr", tmrC);
            }
            else if (chunkHeader.chunkName == "io a")
            {
                // The io and dc families use two-character keys, unlike the three-character keys
                // elsewhere; ConvertSettings looks them up by exactly these strings.
                LanleLia.Goldfish.Stream.IOAChunk ioA =
                    (LanleLia.Goldfish.Stream.IOAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.IOAChunk),
                                                          chunkHeader);
                chunks.Add("io", ioA);
            }
            else if (chunkHeader.chunkName == "io b")
            {
                LanleLia.Goldfish.Stream.IOBChunk ioB =
                    (LanleLia.Goldfish.Stream.IOBChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.IOBChunk),
                                                          chunkHeader);
                chunks.Add("io", ioB);
            }
            else if (chunkHeader.chunkName == "io c")
            {
                LanleLia.Goldfish.Stream.IOCChunk ioC =
                    (LanleLia.Goldfish.Stream.IOCChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.IOCChunk),
                                                          chunkHeader);
                chunks.Add("io", ioC);
            }
            else if (chunkHeader.chunkName == "io d")
            {
                LanleLia.Goldfish.Stream.IODChunk ioD =
                    (LanleLia.Goldfish.Stream.IODChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.IODChunk),
                                                          chunkHeader);
                chunks.Add("io", ioD);
            }
            else if (chunkHeader.chunkName == "dc a")
            {
                LanleLia.Goldfish.Stream.DCAChunk dcA =
                    (LanleLia.Goldfish.Stream.DCAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.DCAChunk),
                                                          chunkHeader);
                chunks.Add("dc", dcA);
            }
            else if (chunkHeader.chunkName == "moda")
            {
                LanleLia.Goldfish.Stream.ModAChunk modA =
                    (LanleLia.Goldfish.Stream.ModAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.ModAChunk),
                                                           chunkHeader);
                chunks.Add("mod", modA);
            }
            else if (chunkHeader.chunkName == "fata")
            {
                LanleLia.Goldfish.Stream.FatAChunk fatA =
                    (LanleLia.Goldfish.Stream.FatAChunk)ReadStruct(reader, typeof(LanleLia.Goldfish.Stream.FatAChunk),
                                                           chunkHeader);
                chunks.Add("fat", fatA);
            }
            else
            {
                // Unrecognised tags are left to the base reader, and its return value is passed
                // back unchanged.
                return base.ReadChunk(reader, chunkHeader);
            }
            return returnVal;
        }

        /// <summary>
        /// Chooses the on-disk tag from the value's runtime type and, where two tags share a type,
        /// from the key as well. This is the inverse of ReadChunk: a GuiCChunk stored under "gui"
        /// is written back as guic. A value matching no branch is handed to the base with its key
        /// used unchanged.
        /// </summary>
        protected override void WriteChunk(System.IO.BinaryWriter writer, KeyValuePair<string, object> chunk)
        {
            if (chunk.Value is GuiFChunk)
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("guif", chunk.Value));
            }
			else if (chunk.Value is GuiEChunk)
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("guie", chunk.Value));
            }
            else if (chunk.Value is GuiDChunk)
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("guid", chunk.Value));
            }
            else if (chunk.Value is GuiCChunk)
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("guic", chunk.Value));
            }
            else if (chunk.Value is GuiBChunk)
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("guib", chunk.Value));
            }
			else if (chunk.Value is GuiAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("guia", chunk.Value));
			}
			else if (chunk.Value is CapAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("capa", chunk.Value));
			}
			else if (chunk.Value is TonAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("tona", chunk.Value));
			}
			else if (chunk.Value is ItIAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("itia", chunk.Value));
			}
            else if (chunk.Value is LanleLia.Goldfish.Stream.IntUserA && chunk.Key == "iua")
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("iuaa", chunk.Value));
            }
            else if (chunk.Value is LanleLia.Goldfish.Stream.IntUserA && chunk.Key == "iub")
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("iuba", chunk.Value));
            }
            else if (chunk.Value is LanleLia.Goldfish.Stream.UsrEChunk && chunk.Key == "Usr")
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("Usre", chunk.Value));
            }
            else if (chunk.Value is LanleLia.Goldfish.Stream.UsrDChunk && chunk.Key == "Usr")
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("Usrd", chunk.Value));
            }
			else if (chunk.Value is LanleLia.Goldfish.Stream.UsrEChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("usre", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.UsrDChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("usrd", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.UsrCChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("usrc", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.UsrBChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("usrb", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.UsrAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("usra", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.ClkAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("clka", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.CmdAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("cmda", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.ChkAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("chka", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.SysDChunk)
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("sysd", chunk.Value));
            }
			else if (chunk.Value is LanleLia.Goldfish.Stream.SysCChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("sysc", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.SysBChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("sysb", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.SysAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("sysa", chunk.Value));
			}
            else if (chunk.Value is LanleLia.Goldfish.Stream.LnAChunk && chunk.Key == "ln ")
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("ln a", chunk.Value));
            }
            else if (chunk.Value is LanleLia.Goldfish.Stream.LnAChunk && chunk.Key == "ln2")
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("ln2a", chunk.Value));
            }
			else if (chunk.Value is LanleLia.Goldfish.Stream.TmrCChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("tmrc", chunk.Value));
			}
            else if (chunk.Value is LanleLia.Goldfish.Stream.TmrBChunk)
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("tmrb", chunk.Value));
            }
			else if (chunk.Value is LanleLia.Goldfish.Stream.TmrAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("tmra", chunk.Value));
			}
            else if (chunk.Value is LanleLia.Goldfish.Stream.IODChunk)
            {
                base.WriteChunk(writer, new KeyValuePair<string, object>("io d", chunk.Value));
            }
			else if (chunk.Value is LanleLia.Goldfish.Stream.IOCChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("io c", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.IOBChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("io b", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.IOAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("io a", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.DCAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("dc a", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.ModAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("moda", chunk.Value));
			}
			else if (chunk.Value is LanleLia.Goldfish.Stream.FatAChunk)
			{
				base.WriteChunk(writer, new KeyValuePair<string, object>("fata", chunk.Value));
			}
			else
			{
				// Values written here keep their collection key as the tag, so keys the base
				// reader produced must already be valid tags.
				base.WriteChunk(writer, chunk);
			}
		}
		
		/// <summary>
		/// Left empty because UsesDataChunk is false and this format has no sample data to
		/// introduce.
		/// </summary>
		protected override void WriteDataChunkHeader(System.IO.BinaryWriter writer)
        {
            //Do none.
        }

        /// <summary>
        /// Copies the underlying stream into a byte array and points the stream field at a
        /// MemoryStream over it, so the base parse and ReadCheckSum both work on that in-memory
        /// copy. An IOException is thrown when the file lacks a "chk" chunk or when its stored
        /// value differs from the computed sum. The stream field is switched back only after both
        /// checks pass.
        /// </summary>
        protected override void ReadHeader()
        {
            //We read the whole stream into memory then read its total chunksize to determine a checksum about what we received.
            System.IO.Stream actualStream = stream;
            // The buffer is sized from the full Length, so a complete copy needs the stream
            // positioned at 0 on entry.
            byte[] streamBytes = new byte[stream.Length];
            stream.Read(streamBytes, 0, streamBytes.Length);
            System.IO.MemoryStream backupStream = new System.IO.MemoryStream(streamBytes);
            stream = backupStream;

            //Now we do the standard read on a limited backup stream.
            base.ReadHeader();

            //Calculate checksum.
            uint calculatedCheckSum = ReadCheckSum();

            // Callers see both failures as System.IO.IOException and can tell them apart only by
            // the message text.
            if (chunks.ContainsKey("chk"))
            {
                if (calculatedCheckSum != ((ChkAChunk)chunks["chk"]).checkSum)
                {
                    throw new System.IO.IOException("checksum invalid");
                }
            }
            else
            {
                throw new System.IO.IOException("checksum invalid, not found");
            }

            //Reset back.
            stream = actualStream;
            // Only the temporary copy is disposed; the original stream, now restored to the field,
            // stays open for later writes.
            backupStream.Close();
            backupStream.Dispose();
        }

        /// <summary>
        /// Sums the file as little-endian 32-bit words from offset 0, leaving out the final word,
        /// and wraps modulo 2^32. fileHeader.chunkSize excludes the 8 bytes of RIFF id and size, so
        /// chunkSize + 8 is the file length. For example, a chunkSize of 1016 gives (1016 + 8) / 4
        /// - 1 = 255 words, covering bytes 0 to 1019 and skipping 1020 to 1023. fileHeader must
        /// already be filled by a base read or write.
        /// </summary>
        private uint ReadCheckSum()
        {
            long originalPosition = stream.Position;

            stream.Position = 0;
            // The BinaryReader is deliberately not disposed, because disposing it would also close
            // the stream it wraps.
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
            uint calculatedCheckSum = 0;
            // Integer division drops any bytes past the last whole word, so a length not divisible
            // by 4 also leaves those trailing bytes out of the sum.
            for (int i = 0; i < (fileHeader.chunkSize + 8) / 4 - 1; i++) //add 8 to chunk size because riff and chunksize aren't includedf in chunkSize Grr.
            {
                //This one we even overflow intentionally.
                calculatedCheckSum += reader.ReadUInt32();
            }
            // The position is restored so that the caller's parse or write continues from where it
            // was.
            stream.Position = originalPosition;
            return calculatedCheckSum;
        }

        /// <summary>
        /// Writes the file twice: first into a MemoryStream so there are bytes to sum, then into
        /// the real stream with the new "chk" value. Because the stored sum comes from the first
        /// pass, ReadHeader accepts the result only if the words it sums in the final file match
        /// that pass, meaning that updating the checksum value must not change any summed word.
        /// </summary>
        protected override void WriteHeader()
        {
            //We write new chunks to a seperate memory stream then later write it to file.
            System.IO.Stream actualStream = stream;
            // Length only sets the starting capacity; the MemoryStream grows if the written header
            // is longer.
            System.IO.MemoryStream backupStream = new System.IO.MemoryStream((int)stream.Length);
            stream = backupStream;

            //Now do the standard write.
            base.WriteHeader();

            //Calculate checksum and add as a new chunk.
            ChkAChunk chunk = new ChkAChunk();
            // ReadCheckSum depends on fileHeader.chunkSize as set by the first pass. It reads from
            // the MemoryStream because the stream field still points at it.
            chunk.checkSum = ReadCheckSum();
            // The indexer adds the chk chunk if it is absent, or replaces the previous value.
            chunks["chk"] = chunk;

            stream = actualStream;
            // The second pass writes every chunk, including the fresh checksum, to the real
            // stream.
            base.WriteHeader();

            // Only the temporary MemoryStream is disposed; the real stream stays open for its
            // owner.
            backupStream.Close();
            backupStream.Dispose();
        }

        /// <summary>
        /// Reads the instrument's file in a single call through unbuffered access, so the copy
        /// reflects the device's contents rather than a cached view. The bytes go to file2, which
        /// File.Create creates or truncates. FileShare.ReadWrite lets the file stay open for
        /// reading and writing elsewhere during the copy.
        /// </summary>
        public static void CopyFromInstrument(string file1, string file2)
        {
			using (FileStream fileStream1 =
				new FileStream(file1, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite, 1024,
				               NoBuffering))
			using (FileStream fileStream2 = System.IO.File.Create(file2))
			{
				// The whole file is held in memory at once, and one Read call is expected to fill
				// the array.
				byte[] array = new byte[fileStream1.Length];
				fileStream1.Read(array, 0, array.Length);
				fileStream2.Write(array, 0, array.Length);
			}
		}
        
        /// <summary>
        /// Overwrites dest in place from offset 0. FileMode.Open requires dest to exist already and
        /// does not truncate it, so when source is shorter, dest's trailing bytes remain after the
        /// written ones. Both files use normal buffered access, unlike the unbuffered reads in
        /// CopyFromInstrument.
        /// </summary>
        public static void CopyToInstrument(string source, string dest)
        {
			using (FileStream fileStream1 =
				new FileStream(source, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, 1024))
			using (FileStream fileStream2 =
				new FileStream(dest, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite, 1024))
			{
				byte[] array = new byte[fileStream1.Length];
				fileStream1.Read(array, 0, array.Length);
				fileStream2.Write(array, 0, array.Length);
			}
		}
        
        /// <summary>
        /// Performs the same one-shot copy as CopyFromInstrument, but with FileShare.Read on the
        /// source. Opening therefore fails with an IOException while another handle holds write
        /// access. Streams are closed explicitly rather than through using blocks.
        /// </summary>
        public static void Copy(string file1, string file2)
        {
            FileStream fileStream1 = new FileStream(file1, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                                                    System.IO.FileShare.Read, 1024,
                                                    NoBuffering);
            FileStream fileStream2 = System.IO.File.Create(file2);
            byte[] array = new byte[fileStream1.Length];
            fileStream1.Read(array, 0, array.Length);
            fileStream2.Write(array, 0, array.Length);
            fileStream1.Close();
            fileStream1.Dispose();
            fileStream2.Close();
            fileStream2.Dispose();
        }

        /// <summary>
        /// Posts instruction with Command, then polls the settings file until the instrument
        /// rewrites the cmd chunk's instruction to 0, and returns the state reported alongside that
        /// acknowledgement. Each attempt opens a fresh read-only, unbuffered SettingsStream so the
        /// device's latest write is seen. If the instruction is still non-zero after 30 attempts, a
        /// TimeoutException is thrown. Passing 0 as the instruction skips polling entirely and
        /// returns 0.
        /// </summary>
        public static uint CommandResponse(string settingsFileName, uint instruction)
        {
            Command(settingsFileName, instruction);
            // Stays 0 if no poll ever finds a cmd chunk; in that case actualInstruction also keeps
            // the posted value, so the call ends in a timeout instead.
            uint state = 0;

            //Goldfish is supposed to acknowledge the command by zeroing the instruction,
            //and setting the state if appropriate. (the state is the IsRecording bool)
            const uint noInstruction = 0;
            const uint triggerAndStopInstruction = 1525;
            uint actualInstruction = instruction;
            // Each attempt sleeps 1000 ms before reading, plus the time spent opening the file;
            // another 1000 ms is added whenever the first open attempt fails.
            int maxTries = 30; //Wait about 30 seconds
            int tries = 0;
            while (actualInstruction != noInstruction && tries < maxTries)
            {
                tries++;
                Thread.Sleep(1000);
                //Now find if the command succeeded in the settings file.
                SettingsStream settingsWav;
                // One retry after a one-second pause; a second IOException is not caught and
                // propagates out of CommandResponse.
                try
                {
                    settingsWav =
                        new SettingsStream(new FileStream(settingsFileName, System.IO.FileMode.Open,
                                                          System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite,
                                                          1024, NoBuffering));
                }
                catch (System.IO.IOException)
                {
                    Thread.Sleep(1000);
                    settingsWav =
                        new SettingsStream(new FileStream(settingsFileName, System.IO.FileMode.Open,
                                                          System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite,
                                                          1024, NoBuffering));
                }
                // A file without a cmd chunk leaves actualInstruction and state unchanged, so
                // polling simply continues.
                if (settingsWav.Chunks.ContainsKey("cmd"))
                {
                    CmdAChunk cmd = (CmdAChunk)settingsWav.Chunks["cmd"];
                    actualInstruction = cmd.instruction;
                    state = cmd.state;
                }
                // Each poll closes its stream before the next sleep, so the file is not held open
                // between reads.
                settingsWav.Close();
                settingsWav.Dispose();

                //Need to avoid an issue with pre 2.0 firmware here where once triggered it would never clear the trigger instruction.
                //Really if CmdInstructionsTrigger and CmdInstructionsStop both get returned as the Result
                //you can't really say whether or not they were succcesful so set it true if they returned either non zero result.
                if (instruction == triggerAndStopInstruction)
                {
                    // Example: after posting 1525, a read showing 1525 keeps waiting and a read
                    // showing 0 ends the loop normally. A read showing any other non-zero value is
                    // treated as an answer: the instruction is forced to 0 and the loop breaks,
                    // keeping that read's state.
                    if (actualInstruction != noInstruction 
                        && actualInstruction != triggerAndStopInstruction)
                    {
                        actualInstruction = noInstruction;
                        break;
                    }
                }
            }
            // Reached through the loop condition or through the break; the break path has already
            // set actualInstruction to 0, so it never throws here.
            if (actualInstruction != noInstruction)
            {
                throw new TimeoutException();
            }
            return state;
        }

        /// <summary>
        /// Opens the settings file read-write with shared access, writes the instruction into the
        /// cmd chunk, sets the clk chunk's CurrentTime to the start of 1970, then closes the file.
        /// No explicit write occurs between the edits and Close, so Close is the step that must
        /// carry the edited chunks to the file. If the file has no cmd chunk, the instruction is
        /// not recorded and no error is raised.
        /// </summary>
        public static void Command(string settingsFileName, uint instruction)
        {
            SettingsStream settingsWav;
            try
            {
                // The same single retry as in CommandResponse: a second IOException after the
                // one-second pause propagates to the caller.
                settingsWav =
                    new SettingsStream(new FileStream(settingsFileName, System.IO.FileMode.Open,
                        System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, 1024));
            }
            catch (System.IO.IOException)
            {
                Thread.Sleep(1000);
                settingsWav =
                    new SettingsStream(new FileStream(settingsFileName, System.IO.FileMode.Open,
                        System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, 1024));
            }
            if (settingsWav.Chunks.ContainsKey("cmd"))
            {
                CmdAChunk cmd = (CmdAChunk)settingsWav.Chunks["cmd"];
                cmd.instruction = instruction;
                // Storing the local back keeps the edit whether the chunk type is a struct, where
                // the cast yields a copy, or a class.
                settingsWav.Chunks["cmd"] = cmd;
            }
            if (settingsWav.Chunks.ContainsKey("clk"))
            {
                ClkAChunk clk = (ClkAChunk)settingsWav.Chunks["clk"];
                clk.CurrentTime = new DateTime(1970, 1, 1);
                settingsWav.Chunks["clk"] = clk;
            }

            settingsWav.Close();
            settingsWav.Dispose();
        }

        //Must be syncronoused - but we don't need to convert the time from the last session.
        //The source has had its system time already set!.
        public static bool ConvertSettings(SettingsStream source, SettingsStream dest, Version oldFWVersion)
        {
            // Migrates settings from source, read from older firmware, into dest, which holds the
            // current chunk versions. For each family present in both files, dest's chunk is cast
            // to the newest type. It is then either replaced by source's chunk when the versions
            // match, or given the fields the older version knows, keeping dest's own values for
            // the rest. Afterwards, capability adjustments for firmware before 2.4 are applied,
            // the cap hash is re-signed if needed, and dest is flushed.
            bool converted = false;

            #region 1.2
            if (dest.Chunks.ContainsKey("id") && source.Chunks.ContainsKey("id"))
            {
                // dest must already hold an IdDChunk, or this cast throws InvalidCastException;
                // the cast to the newest type in each family below carries the same requirement.
                IdDChunk idD = (IdDChunk)dest.Chunks["id"];
                if (source.Chunks["id"] is IdDChunk)
                {
                    idD = (IdDChunk)source.Chunks["id"];
                }
                else if (source.Chunks["id"] is IdCChunk)
                {
                    IdCChunk idC = (IdCChunk)source.Chunks["id"];
                    idD.boardRevision = idC.boardRevision;
                    idD.serial = idC.serial;
                    converted = true;
                }
                else if (source.Chunks["id"] is IdBChunk)
                {
                    IdBChunk idB = (IdBChunk)source.Chunks["id"];
                    idD.boardRevision = idB.boardRevision;
                    idD.serial = idB.serial;
                    converted = true;
                }
                else
                {
                    // Any id type other than IdD, IdC or IdB is assumed to be IdAChunk, so an
                    // unexpected type throws InvalidCastException here. The final else of every
                    // family below makes the same assumption about its oldest version.
                    IdAChunk idA = (IdAChunk)source.Chunks["id"];
                    idD.boardRevision = idA.boardRevision;
                    idD.serial = idA.serial;
                    converted = true;
                }
                dest.Chunks["id"] = idD;
            }

            if (dest.Chunks.ContainsKey("cal") && source.Chunks.ContainsKey("cal"))
            {
                CalBChunk calB = (CalBChunk)dest.Chunks["cal"];
                if (source.Chunks["cal"] is CalBChunk)
                {
                    calB = (CalBChunk)source.Chunks["cal"];
                }
                else
                {
                    CalAChunk calA = (CalAChunk)source.Chunks["cal"];
                    calB.calGain = calA.calGain;
                    calB.expectedCalLevel = calA.expectedCalLevel;
                    calB.LastFactoryCalibration = calA.LastFactoryCalibration;
                    calB.LastUserCalibration = calA.LastUserCalibration;
                    calB.leftChannelOffset = calA.leftChannelOffset;
                    calB.micSensitivity = calA.micSensitivity;
                    calB.noiseCorrectionA = calA.noiseCorrectionA;
                    calB.noiseCorrectionC = calA.noiseCorrectionC;
                    calB.noiseCorrectionZ = calA.noiseCorrectionZ;
                    calB.overloadPoint = calA.overloadPoint;
                    calB.rightChannelGain = calA.rightChannelGain;
                    calB.rightChannelOffset = calA.rightChannelOffset;
                    calB.threshold = calA.threshold;
                    converted = true;
                }

                dest.Chunks["cal"] = calB;
            }

            if (dest.Chunks.ContainsKey("rec") && source.Chunks.ContainsKey("rec"))
            {
                RecBChunk recB = (RecBChunk)dest.Chunks["rec"];
                if (source.Chunks["rec"] is RecBChunk)
                {
                    recB = (RecBChunk)source.Chunks["rec"];
                }
                else
                {
                    // RecA carries only StorageInterval; every other RecB field keeps dest's
                    // value.
                    RecAChunk recA = (RecAChunk)source.Chunks["rec"];
                    recB.StorageInterval = recA.StorageInterval;
                    converted = true;
                }

                dest.Chunks["rec"] = recB;
            }
            
            // The lower-case usr family accepts every version from UsrA to UsrE, and each older
            // version supplies fewer fields. For example, UsrB provides AudioOn, VoiceTagOn and
            // AudioQuality but leaves maxAudioLength and preTriggerBufferSize as dest had them.
            if (dest.Chunks.ContainsKey("usr") && source.Chunks.ContainsKey("usr"))
            {
                UsrEChunk usrE = (UsrEChunk)dest.Chunks["usr"];
                if (source.Chunks["usr"] is UsrEChunk)
                {
                    usrE = (UsrEChunk)source.Chunks["usr"];
                }
				else if (source.Chunks["usr"] is UsrDChunk)
				{
					UsrDChunk usrD = (UsrDChunk)source.Chunks["usr"];
					usrE.AudioOn = usrD.AudioOn;
					usrE.VoiceTagOn = usrD.VoiceTagOn;
					usrE.AudioQuality = usrD.AudioQuality;
					usrE.maxAudioLength = usrD.maxAudioLength;
					usrE.preTriggerBufferSize = usrD.preTriggerBufferSize;
					converted = true;
				}
                else if (source.Chunks["usr"] is UsrCChunk)
                {
                    UsrCChunk usrC = (UsrCChunk)source.Chunks["usr"];
                    usrE.AudioOn = usrC.AudioOn;
                    usrE.VoiceTagOn = usrC.VoiceTagOn;
                    usrE.AudioQuality = usrC.AudioQuality;
                    usrE.maxAudioLength = usrC.maxAudioLength;
                    converted = true;
                }
                else if (source.Chunks["usr"] is UsrBChunk)
                {
                    UsrBChunk usrB = (UsrBChunk)source.Chunks["usr"];
                    usrE.AudioOn = usrB.AudioOn;
                    usrE.VoiceTagOn = usrB.VoiceTagOn;
                    usrE.AudioQuality = usrB.AudioQuality;
                    converted = true;
                }
                else
                {
                    UsrAChunk usrA = (UsrAChunk)source.Chunks["usr"];
					usrE.AudioOn = usrA.AudioOn;
					usrE.VoiceTagOn = usrA.VoiceTagOn;
					converted = true;
                }
                dest.Chunks["usr"] = usrE;
            }

			// The capitalised Usr family handles only UsrE and UsrD sources; any other type under
			// this key leaves dest's UsrE unchanged, and it is written back as it was.
			if (dest.Chunks.ContainsKey("Usr") && source.Chunks.ContainsKey("Usr"))
			{
				UsrEChunk usrE = (UsrEChunk)dest.Chunks["Usr"];
				if (source.Chunks["Usr"] is UsrEChunk)
				{
					usrE = (UsrEChunk)source.Chunks["Usr"];
				}
				else if (source.Chunks["Usr"] is UsrDChunk)
				{
					UsrDChunk usrD = (UsrDChunk)source.Chunks["Usr"];
					usrE.AudioOn = usrD.AudioOn;
					usrE.VoiceTagOn = usrD.VoiceTagOn;
					usrE.AudioQuality = usrD.AudioQuality;
					usrE.maxAudioLength = usrD.maxAudioLength;
					usrE.preTriggerBufferSize = usrD.preTriggerBufferSize;
					converted = true;
				}
				dest.Chunks["Usr"] = usrE;
			}
			
            if (dest.Chunks.ContainsKey("gui") && source.Chunks.ContainsKey("gui"))
            {
                GuiFChunk guiF = (GuiFChunk)dest.Chunks["gui"];
                if (source.Chunks["gui"] is GuiFChunk)
                {
                    guiF = (GuiFChunk)source.Chunks["gui"];
                    // Unlike the other families, a same-version gui copy also sets converted.
                    converted = true;
                }
				else if (source.Chunks["gui"] is GuiEChunk)
				{
					GuiEChunk guiE = (GuiEChunk)source.Chunks["gui"];
					guiF.actionLevel1 = guiE.actionLevel1;
					guiF.actionLevel2 = guiE.actionLevel2;
					guiF.currentViewMode = guiE.currentViewMode;
					guiF.dateFormat = guiE.dateFormat;
					guiF.dimmedBrightness = guiE.dimmedBrightness;
					guiF.fullBrightness = guiE.fullBrightness;
					guiF.language = guiE.language;
					guiF.screenDimTime = guiE.screenDimTime;
					guiF.screenSaverTime = guiE.screenSaverTime;
					guiF.timeFormat = guiE.timeFormat;
					guiF.timeWeighting = guiE.timeWeighting;
					guiF.LowestDisplayedOctave = guiE.LowestDisplayedOctave;
					guiF.LowestDisplayedThird = guiE.LowestDisplayedThird;
					guiF.Show2DecimalPlaces = guiE.Show2DecimalPlaces;
					guiF.FirstRun = guiE.FirstRun;
					guiF.EnablePauseUI = guiE.EnablePauseUI;
					guiF.EnableToneDetectionUI = guiE.EnableToneDetectionUI;
					converted = true;
				}
				else if (source.Chunks["gui"] is GuiDChunk)
                {
                    GuiDChunk guiD = (GuiDChunk)source.Chunks["gui"];
                    guiF.actionLevel1 = guiD.actionLevel1;
                    guiF.actionLevel2 = guiD.actionLevel2;
                    guiF.currentViewMode = guiD.currentViewMode;
                    guiF.dateFormat = guiD.dateFormat;
                    guiF.dimmedBrightness = guiD.dimmedBrightness;
                    guiF.fullBrightness = guiD.fullBrightness;
                    guiF.language = guiD.language;
                    guiF.screenDimTime = guiD.screenDimTime;
                    guiF.screenSaverTime = guiD.screenSaverTime;
                    guiF.timeFormat = guiD.timeFormat;
                    guiF.timeWeighting = guiD.timeWeighting;
                    guiF.LowestDisplayedOctave = guiD.LowestDisplayedOctave;
                    guiF.LowestDisplayedThird = guiD.LowestDisplayedThird;
                    guiF.Show2DecimalPlaces = guiD.Show2DecimalPlaces;
                    guiF.FirstRun = guiD.FirstRun;
					guiF.EnablePauseUI = guiD.EnablePauseUI;
                    converted = true;
                }
                else if (source.Chunks["gui"] is GuiCChunk)
                {
                    GuiCChunk guiC = (GuiCChunk)source.Chunks["gui"];
                    guiF.actionLevel1 = guiC.actionLevel1;
                    guiF.actionLevel2 = guiC.actionLevel2;
                    guiF.currentViewMode = guiC.currentViewMode;
                    guiF.dateFormat = guiC.dateFormat;
                    guiF.dimmedBrightness = guiC.dimmedBrightness;
                    guiF.fullBrightness = guiC.fullBrightness;
                    guiF.language = guiC.language;
                    guiF.screenDimTime = guiC.screenDimTime;
                    guiF.screenSaverTime = guiC.screenSaverTime;
                    guiF.timeFormat = guiC.timeFormat;
                    guiF.timeWeighting = guiC.timeWeighting;
                    guiF.LowestDisplayedOctave = guiC.LowestDisplayedOctave;
                    guiF.LowestDisplayedThird = guiC.LowestDisplayedThird;
                    guiF.Show2DecimalPlaces = guiC.Show2DecimalPlaces;
                    guiF.FirstRun = guiC.FirstRun;
                    converted = true;
                }
                else if (source.Chunks["gui"] is GuiBChunk)
                {
                    GuiBChunk guiB = (GuiBChunk)source.Chunks["gui"];
                    guiF.actionLevel1 = guiB.actionLevel1;
                    guiF.actionLevel2 = guiB.actionLevel2;
                    guiF.currentViewMode = guiB.currentViewMode;
                    guiF.dateFormat = guiB.dateFormat;
                    guiF.dimmedBrightness = guiB.dimmedBrightness;
                    guiF.fullBrightness = guiB.fullBrightness;
                    guiF.language = guiB.language;
                    guiF.screenDimTime = guiB.screenDimTime;
                    guiF.screenSaverTime = guiB.screenSaverTime;
                    guiF.timeFormat = guiB.timeFormat;
                    guiF.timeWeighting = guiB.timeWeighting;
                    guiF.LowestDisplayedOctave = guiB.LowestDisplayedOctave;
                    guiF.LowestDisplayedThird = guiB.LowestDisplayedThird;
                    guiF.FirstRun = guiB.FirstRun;
                    converted = true;
                }
                else
                {
                    // GuiA lacks the dim, screensaver and third-octave fields, so fixed values are
                    // used: 300 and 1800 for the two timeouts and 3 for LowestDisplayedThird.
                    // LowestDisplayedOctave, Show2DecimalPlaces, FirstRun and the UI enable flags
                    // keep dest's values.
                    GuiAChunk guiA = (GuiAChunk)source.Chunks["gui"];
                    guiF.actionLevel1 = guiA.actionLevel1;
                    guiF.actionLevel2 = guiA.actionLevel2;
                    guiF.currentViewMode = guiA.currentViewMode;
                    guiF.dateFormat = guiA.dateFormat;
                    guiF.dimmedBrightness = guiA.dimmedBrightness;
                    guiF.fullBrightness = guiA.fullBrightness;
                    guiF.language = guiA.language;
                    guiF.screenDimTime = 300;
                    guiF.screenSaverTime = 1800;
                    guiF.timeFormat = guiA.timeFormat;
                    guiF.timeWeighting = guiA.timeWeighting;
                    guiF.LowestDisplayedThird = 3;
                    converted = true;
                }

                //A hack for 6.9 that is really old.
                if (oldFWVersion.Build == 690)
                {
                    // Applies whatever gui version the source had, overwriting values just copied
                    // from it. Version.Build is the third component, so 1.2.690 matches here but
                    // 1.2.69 does not.
                    guiF.screenDimTime = 300;
					guiF.screenSaverTime = 1800;
                    guiF.LowestDisplayedThird = 3;
				}

                dest.Chunks["gui"] = guiF;
            }

            // The clock is set to the host's local time whenever dest has a clk chunk, whether or
            // not source has one.
            if (dest.Chunks.ContainsKey("clk"))
            {
                ClkAChunk clk = (ClkAChunk)dest.Chunks["clk"];
                clk.CurrentTime = DateTime.Now;
                dest.Chunks["clk"] = clk;
            }

            if (dest.Chunks.ContainsKey("sys") && source.Chunks.ContainsKey("sys"))
            {
                SysDChunk sys = (SysDChunk)dest.Chunks["sys"];
                if (source.Chunks["sys"] is SysDChunk)
                {
                    sys = (SysDChunk)source.Chunks["sys"];
                }
                else if (source.Chunks["sys"] is SysCChunk)
                {
                    SysCChunk sysC = (SysCChunk)source.Chunks["sys"];
                    sys.autoOffTime = sysC.autoOffTime;
                    sys.description = sysC.description;
                    sys.micSerial = sysC.micSerial;
                    sys.micType = sysC.micType;
                    sys.preampSerial = sysC.preampSerial;
                    sys.preampType = sysC.preampType;
                    sys.typeName = sysC.typeName;
                    // Reads dest's cap chunk, which at this point is still dest's own, because
                    // source's cap is copied only further down. dest must contain "cap" or this
                    // lookup fails.
                    if ((((CapAChunk)dest.Chunks["cap"]).specialInstruments & CapSpecialInstruments.Trojan) == CapSpecialInstruments.Trojan)
                    {
                        sys.FiniteStore = true;
                    }
                    converted = true;
                }
                else if (source.Chunks["sys"] is SysBChunk)
                {
                    SysBChunk sysB = (SysBChunk)source.Chunks["sys"];
                    sys.autoOffTime = sysB.autoOffTime;
                    sys.description = sysB.description;
                    sys.micSerial = sysB.micSerial;
                    sys.micType = sysB.micType;
                    sys.preampSerial = sysB.preampSerial;
                    sys.preampType = sysB.preampType;
                    sys.typeName = sysB.typeName;
                    converted = true;
                }
                else
                {
                    SysAChunk sysA = (SysAChunk)source.Chunks["sys"];
                    sys.autoOffTime = sysA.autoOffTime;
                    sys.description = sysA.description;
                    sys.micSerial = sysA.micSerial;
                    sys.micType = sysA.micType;
                    sys.preampSerial = sysA.preampSerial;
                    sys.preampType = sysA.preampType;
                    sys.typeName = sysA.typeName;
                    converted = true;
                }
                dest.Chunks["sys"] = sys;
            }

            if (dest.Chunks.ContainsKey("iti") && source.Chunks.ContainsKey("iti"))
            {
                // Families with a single version are copied from source unchanged, each only when
                // both files contain the key.
                ItIAChunk iti = (ItIAChunk)source.Chunks["iti"];
                dest.Chunks["iti"] = iti;
            }

            if (dest.Chunks.ContainsKey("iua") && source.Chunks.ContainsKey("iua"))
            {
                IntUserA iua = (IntUserA)source.Chunks["iua"];
                dest.Chunks["iua"] = iua;
            }

            if (dest.Chunks.ContainsKey("iub") && source.Chunks.ContainsKey("iub"))
            {
                IntUserA iub = (IntUserA)source.Chunks["iub"];
                dest.Chunks["iub"] = iub;
            }

            if (dest.Chunks.ContainsKey("ln ") && source.Chunks.ContainsKey("ln "))
            {
                LnAChunk ln0 = (LnAChunk)source.Chunks["ln "];
                dest.Chunks["ln "] = ln0;
            }

            if (dest.Chunks.ContainsKey("ln2") && source.Chunks.ContainsKey("ln2"))
            {
                LnAChunk ln1 = (LnAChunk)source.Chunks["ln2"];
                dest.Chunks["ln2"] = ln1;
            }

            if (dest.Chunks.ContainsKey("tmr") && source.Chunks.ContainsKey("tmr"))
            {
                TmrCChunk tmr = (TmrCChunk)dest.Chunks["tmr"];
                if (source.Chunks["tmr"] is TmrCChunk)
                {
                    tmr = (TmrCChunk)source.Chunks["tmr"];
                }
                else if (source.Chunks["tmr"] is TmrBChunk)
                {
                    TmrBChunk tmrB = (TmrBChunk)source.Chunks["tmr"];
                    tmr.UseTimers = tmrB.UseTimers;
                    // A ten-minute interval becomes a custom period of 10 * 60 = 600 held in
                    // UserTimerLength; every other interval carries over as it is.
                    if (tmrB.Interval == TimerInterval.TenMinutes)
                    {
                        tmr.Interval = TimerInterval.CustomPeriod;
                        tmr.UserTimerLength = 10 * 60;
                    }
                    else
                    {
                        tmr.Interval = tmrB.Interval;
                    }
                    // After copying, element 3 of DayEveNightTimes is overwritten with a fixed
                    // value. Mode exists only from TmrB onward, so TmrA sources leave dest's Mode
                    // in place.
                    tmr.DayEveNightTimes = tmrB.DayEveNightTimes;
                    tmr.DayEveNightTimes[3] = 86401;
                    tmr.Mode = tmrB.Mode;
                    converted = true;
                }
                else
                {
                    TmrAChunk tmrA = (TmrAChunk)source.Chunks["tmr"];
                    tmr.UseTimers = tmrA.UseTimers;
                    tmr.Interval = tmrA.Interval;
                    if(tmrA.Interval == TimerInterval.TenMinutes)
                    {
                        tmr.Interval = TimerInterval.CustomPeriod;
                        tmr.UserTimerLength = 10 * 60;
                    }
                    else
                    {
                        tmr.Interval = tmrA.Interval;
                    }
                    tmr.DayEveNightTimes = tmrA.DayEveNightTimes;
                    tmr.DayEveNightTimes[3] = 86401;
                    converted = true;
                }
                dest.Chunks["tmr"] = tmr;
            }

            if (dest.Chunks.ContainsKey("et1") && source.Chunks.ContainsKey("et1"))
            {
                // Each of the five et keys is handled the same way, copied only when both files
                // have it.
                ETAChunk et1 = (ETAChunk)source.Chunks["et1"];
                dest.Chunks["et1"] = et1;
            }

            if (dest.Chunks.ContainsKey("et2") && source.Chunks.ContainsKey("et2"))
            {
                ETAChunk et2 = (ETAChunk)source.Chunks["et2"];
                dest.Chunks["et2"] = et2;
            }

            if (dest.Chunks.ContainsKey("et3") && source.Chunks.ContainsKey("et3"))
            {
                ETAChunk et3 = (ETAChunk)source.Chunks["et3"];
                dest.Chunks["et3"] = et3;
            }

            if (dest.Chunks.ContainsKey("et4") && source.Chunks.ContainsKey("et4"))
            {
                ETAChunk et4 = (ETAChunk)source.Chunks["et4"];
                dest.Chunks["et4"] = et4;
            }

            if (dest.Chunks.ContainsKey("et5") && source.Chunks.ContainsKey("et5"))
            {
                ETAChunk et5 = (ETAChunk)source.Chunks["et5"];
                dest.Chunks["et5"] = et5;
            }

            if (dest.Chunks.ContainsKey("tgr") && source.Chunks.ContainsKey("tgr"))
            {
                TgRAChunk tgr = (TgRAChunk)source.Chunks["tgr"];
                dest.Chunks["tgr"] = tgr;
            }

            if (dest.Chunks.ContainsKey("io") && source.Chunks.ContainsKey("io"))
            {
                // Every branch, including a same-version IOD copy, forces analogOutModule to
                // DC_Out. IOC and IOB supply the same fields, while IOA has no external field, so
                // dest's value is kept for it.
                IODChunk io = (IODChunk)dest.chunks["io"];
                if (source.Chunks["io"] is IODChunk)
                {
                    io = (IODChunk)source.Chunks["io"];
                    io.analogOutModule = AnalogOutModule.DC_Out;
                }
                else if (source.Chunks["io"] is IOCChunk)
                {
                    IOCChunk ioC = (IOCChunk)source.Chunks["io"];
                    io.external = ioC.external;
                    io.analogOutModule = AnalogOutModule.DC_Out;
                    io.sComs0 = ioC.sComs0;
                    io.sComs1 = ioC.sComs1;
                    converted = true;
                }
                else if (source.Chunks["io"] is IOBChunk)
                {
                    IOBChunk ioB = (IOBChunk)source.Chunks["io"];
                    io.external = ioB.external;
                    io.analogOutModule = AnalogOutModule.DC_Out;
                    io.sComs0 = ioB.sComs0;
                    io.sComs1 = ioB.sComs1;
                    converted = true;
                }
                else
                {
                    IOAChunk ioA = (IOAChunk)source.Chunks["io"];
                    io.analogOutModule = AnalogOutModule.DC_Out;
                    io.sComs0 = ioA.sComs0;
                    io.sComs1 = ioA.sComs1;
                    converted = true;
                }
                dest.Chunks["io"] = io;
            }

            if (dest.Chunks.ContainsKey("dc") && source.Chunks.ContainsKey("dc"))
            {
                DCAChunk dc = (DCAChunk)source.Chunks["dc"];
                dest.Chunks["dc"] = dc;
            }

            if (dest.Chunks.ContainsKey("ton") && source.Chunks.ContainsKey("ton"))
            {
                TonAChunk ton = (TonAChunk)source.Chunks["ton"];
                dest.Chunks["ton"] = ton;
            }

            if (dest.Chunks.ContainsKey("mod") && source.Chunks.ContainsKey("mod"))
            {
                // dest's own mod chunk is written back to itself; source's mod chunk is not
                // carried over.
                ModAChunk mod = (ModAChunk)dest.Chunks["mod"];
                dest.Chunks["mod"] = mod;
            }

            if (dest.Chunks.ContainsKey("pos") && source.Chunks.ContainsKey("pos"))
            {
                PosAChunk pos = (PosAChunk)source.Chunks["pos"];
                dest.Chunks["pos"] = pos;
            }

            if (dest.Chunks.ContainsKey("cap") && source.Chunks.ContainsKey("cap"))
            {
                // Copied whole, so dest's capability flags and hash become source's. The pre-2.4
                // block and the re-signing below then work on this copy.
                CapAChunk cap = (CapAChunk)source.Chunks["cap"];
                dest.Chunks["cap"] = cap;
            }

			#endregion

			#region Clear keyboard/ID hold flags for old settings.

			// resigned records that the cap hash must be recomputed, either because the source id
			// is one of the two oldest versions or because the block below changed the cap chunk.
			// source must contain an "id" chunk, since it is read here without a ContainsKey
			// check.
			bool resigned = false;
			if (source.Chunks["id"].GetType() == typeof(LanleLia.Goldfish.Stream.IdAChunk)
			    || source.Chunks["id"].GetType() == typeof(LanleLia.Goldfish.Stream.IdBChunk))
			{
				resigned = true;
			}
			
			// Example: 2.3.9 is below 2.4 and enters the block, but 2.4.0 does not, because
			// Version ranks the undefined build of 2.4 below 0.
			if (oldFWVersion < new Version(2, 4) && dest.Chunks.ContainsKey("cap"))
            {
                CapAChunk capA = (CapAChunk)dest.Chunks["cap"];
                // The audit dates are replaced with fixed values only when both the start and the
                // end still have year 1970; if only one of them is 1970, nothing changes.
                if (capA.AuditStoreStartDate.Year == 1970)
                {
                    if (capA.AuditStoreEndDate.Year == 1970)
                    {
                        capA.AuditStoreStartDate = new DateTime(2012, 3, 1);
                        capA.AuditStoreEndDate = new DateTime(2013, 3, 31);
                        dest.Chunks["cap"] = capA;
						resigned = true;
					}
				}

				// dest must hold "sys" as a SysDChunk at this point. Each recognised typeName ORs
				// a fixed set of flags into capA, so flags already set stay set. A typeName
				// matching no branch leaves the flags alone and does not by itself set resigned.
				SysDChunk sysD = (SysDChunk)dest.Chunks["sys"];
				//Refactored here instead of in the chunk so it applies to all chunks equally.
				if (sysD.typeName == "CR:151A" || sysD.typeName == "CR:152A" || sysD.typeName == "CR:151B" || sysD.typeName == "CR:152B")
				{
					capA.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:161A" || sysD.typeName == "CR:162A" || sysD.typeName == "CR:161B" || sysD.typeName == "CR:162B" || sysD.typeName == "CR:161C" || sysD.typeName == "CR:162C")
				{
					capA.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:1710" || sysD.typeName == "CR:1720")
				{
					capA.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
					capA.advanced |= CapAdvancedModes.GPS | CapAdvancedModes.Modem | CapAdvancedModes.Triggers;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:171A" || sysD.typeName == "CR:172A" || sysD.typeName == "CR:171B" || sysD.typeName == "CR:172B")
				{
					capA.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
					capA.advanced |= CapAdvancedModes.GPS | CapAdvancedModes.Modem | CapAdvancedModes.Triggers;
					capA.octave |= CapOctaveModes.NR_NC;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:199A")
				{
					capA.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
					capA.advanced |= CapAdvancedModes.Triggers;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:199B")
				{
					capA.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
					capA.advanced |= CapAdvancedModes.Triggers;
					capA.octave |= CapOctaveModes.NR_NC;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:191")
				{
					// Unlike most branches, this one adds Pause without SingleTimer.
					capA.basic |= CapBasicModes.Pause;
					capA.advanced |= CapAdvancedModes.Triggers;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:191TW")
				{
					capA.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
					capA.advanced |= CapAdvancedModes.Triggers;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:191C/TR")
				{
					// Adds only Pause, with no advanced flags.
					capA.basic |= CapBasicModes.Pause;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:191SG")
				{
					// Adds only Triggers, leaving the basic flags as they were.
					capA.advanced |= CapAdvancedModes.Triggers;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
				else if (sysD.typeName == "CR:192FR")
				{
					capA.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
					dest.Chunks["cap"] = capA;
					resigned = true;
				}
			}

			#endregion
            
            #region Resign hash.
            if (resigned)
            {
                // dest's id chunk supplies CpuId as the first key part. The cap bytes are
                // encrypted with that key and hashed with LFSRHash64, and the result replaces
                // capA.hash.
                IdCChunk idC = (IdCChunk)dest.Chunks["id"];
                CapAChunk capA = (CapAChunk)dest.Chunks["cap"];
                
                LanleLia.Goldfish.Extra.Security sec = new LanleLia.Goldfish.Extra.Security();
                sec.KeyPart1 = idC.CpuId;
                // The hash covers the cap chunk as it stands after all the edits above, so any
                // later change to capA would need re-signing again.
                byte[] capBytes = CapAChunk.GetBytes(capA);
                capA.hash = LanleLia.Goldfish.Extra.Security.LFSRHash64(sec.Encrypt(capBytes));
                dest.Chunks["cap"] = capA;
            }

            #endregion

            // Flush is called on every path, whether or not anything was converted or re-signed.
            dest.Flush();

            // True when at least one family needed a field-by-field conversion, or when the gui
            // chunk was already GuiF; re-signing alone does not set it.
            return converted;
        }
    }
}
