/*
 * Tests the update tool against real files in a temporary folder that each test instance gets to
 * itself and that Dispose deletes with all it holds. Most tests build a CUP with MakeCup or
 * CupCreatorFirmware.Create, then either unpack it with GzCompression.Extract or install it
 * through Updater, and check the resulting files, the update.xml read back with XmlSerializer, and
 * the line added to the output folder's index.txt. The update checker and firmware tests serve a
 * folder over HTTP with FileServer, whose request counts per path show how often a file was
 * fetched. The firmware download test also works in PellefenFirmwareUpdater's static cache folder
 * and changes its static ServerAddress, so its finally block puts the address back and deletes the
 * files it made there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using LanleLia.AutoUpdate;
using LanleLia.Goldfish.Data;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// The update tool (006): update and firmware CUPs, installing, the update checker and the firmware download.
    /// </summary>
    public class AutoUpdateTests : IDisposable
    {
        /// <summary>
        /// Ends with a separator so that Folder and the tests can build paths by plain string
        /// concatenation; the GUID in N form, 32 hex digits without dashes, keeps every test
        /// instance's files apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "autoupdate-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        /// <summary>
        /// xUnit calls this after each test, and the recursive delete removes every folder and file
        /// the test made under root.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Creates the folder if needed and returns it with a trailing separator; asking twice for
        /// one name gives the same folder, so a test that writes to "source" and then calls MakeCup
        /// shares that folder with it.
        /// </summary>
        private string Folder(string name)
        {
            string folder = root + name + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Creates any missing parent folders first, so a test can write a path in a folder that
        /// does not exist yet.
        /// </summary>
        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void CupCreatorWritesACupThatExtractsBackIntact()
        {
            // A seeded Random gives the same 5000 bytes on every run, and arbitrary bytes show the
            // archive keeps binary content unchanged.
            byte[] binary = new byte[5000];
            new Random(7).NextBytes(binary);
            string output = Folder("server");
            string archive = MakeCup(output, binary);

            // The CUP is named from the product and version, Prod and 1.1 giving Prod_1.1.cup.
            Assert.Equal(output + "Prod_1.1.cup", archive);
            string extracted = Folder("extracted");
            GzCompression.Extract(extracted, archive);

            // The .version file in the archive holds the version the CUP brings the product to.
            Assert.Equal("1.1", File.ReadAllText(extracted + ".version"));
            Assert.Equal("new a", File.ReadAllText(extracted + "a.txt"));
            Assert.Equal(binary, File.ReadAllBytes(extracted + Path.Combine("sub", "b.bin")));
            // c.txt sits at the archive root even though its copy action names plugins/c.txt.
            Assert.Equal("plugin c", File.ReadAllText(extracted + "c.txt"));
            // keep.txt was in the source folder but appears only in a removeFiles list, so it is
            // not packed.
            Assert.False(File.Exists(extracted + "keep.txt"));

            UpdateInfo info;
            using (StreamReader reader = new StreamReader(extracted + "update.xml"))
            {
                info = (UpdateInfo)new XmlSerializer(typeof(UpdateInfo)).Deserialize(reader);
            }
            // Both file entries come back from update.xml, in the order MakeCup gave them.
            Assert.Equal(2, info.files.Length);
            Assert.Equal("a.txt", info.files[0].name);
            Assert.Equal("1.0", info.files[0].fromVersion);
            Assert.Equal("1.1", info.files[0].toVersion);
            Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.bin") }, info.files[0].actions.addFiles);
            Assert.Equal(new[] { "old.txt" }, info.files[0].actions.removeFiles);
            Assert.Equal(new[] { Path.Combine("plugins", "c.txt") }, info.files[0].actions.copyFiles);
            Assert.Equal(new[] { "keep.txt" }, info.files[1].actions.removeFiles);

            // The server index lists it with its MD5 hash.
            Assert.Equal("SW,Prod_1.1.cup," + Md5(File.ReadAllBytes(archive)) + "\n", File.ReadAllText(output + "index.txt"));
        }

        [Fact]
        public void FirmwareCupIsAcceptedBySelectFirmwaresReading()
        {
            string source = Folder("firmware");
            byte[] app = Encoding.ASCII.GetBytes("application image");
            File.WriteAllBytes(source + "app.bin", app);
            Write(source + "notes.txt", "release notes");

            // The descriptor names the instrument type pattern, the boards and minimum version it
            // fits, its version and its release notes file.
            update up = new update();
            up.info = new updateInfo()
            {
                InstrumentType = "CR17X",
                BoardRevision = new[] { "B", "C" },
                MinVersion = new[] { new updateInfoMinVersion() { target = "A", Value = "2.0" } },
                Version = "2.4.1",
                ReleaseNotes = "notes.txt",
                Date = new DateTime(2024, 5, 1),
            };
            // Items and ItemsElementName are parallel arrays: the choice at each index says which
            // element the item at that index is written as; optimize and reboot carry no data, so
            // plain objects fill their slots.
            up.stages = new updateStages()
            {
                Items = new object[] { new updateStagesUpload() { target = "A", Value = "app.bin" }, new object(), new object() },
                ItemsElementName = new[] { ItemsChoiceType.upload, ItemsChoiceType.optimize, ItemsChoiceType.reboot },
            };
            string output = Folder("server");
            // Create gets the instrument name CR171 rather than the type pattern CR17X, and the
            // pack is named from that name and the version; the path it returns is cut to the file
            // name here.
            string pack = Path.GetFileName(CupCreatorFirmware.Create(source, "CR171", up, output));

            Assert.Equal("CR171_2.4.1.cup", pack);
            // GetVersion reads the version out of the file name, 2.4.1 from CR171_2.4.1.cup.
            Assert.Equal(new Version(2, 4, 1), PellefenFirmwareUpdater.GetVersion(pack));
            // Firmware packs are listed with FW where update CUPs use SW.
            Assert.Equal("FW,CR171_2.4.1.cup," + Md5(File.ReadAllBytes(output + pack)) + "\n", File.ReadAllText(output + "index.txt"));

            // SelectFirmware: extract to <folder><pack without extension>\, read update.xml, match type, board and versions.
            string tempPath = output + Path.GetFileNameWithoutExtension(pack) + Path.DirectorySeparatorChar;
            GzCompression.Extract(tempPath, output + pack);
            update read;
            using (StreamReader sr = new StreamReader(tempPath + "update.xml"))
            {
                read = (update)new XmlSerializer(typeof(update)).Deserialize(sr);
            }
            // Replacing X with .* turns CR17X into the pattern CR17.*, which matches CR171
            // ignoring case.
            Assert.Matches(new Regex(read.info.InstrumentType.Replace("X", ".*"), RegexOptions.IgnoreCase), "CR171");
            Assert.Contains("B", read.info.BoardRevision);
            Assert.Equal("A", read.info.MinVersion[0].target);
            // The minimum 2.0 is not above 2.1, so an instrument at 2.1 passes the minimum check.
            Assert.False(new Version(read.info.MinVersion[0].Value) > new Version(2, 1));
            // No MaxVersion was set, so it reads back as null.
            Assert.Null(read.info.MaxVersion);
            Assert.Equal(new Version(2, 4, 1), new Version(read.info.Version));
            Assert.Equal(new[] { ItemsChoiceType.upload, ItemsChoiceType.optimize, ItemsChoiceType.reboot }, read.stages.ItemsElementName);
            // The optimize stage is written to the XML as an optimisefs element.
            Assert.Contains("<optimisefs", File.ReadAllText(tempPath + "update.xml"));
            updateStagesUpload upload = (updateStagesUpload)read.stages.Items[0];
            Assert.Equal("A", upload.target);
            // The upload's value is a path relative to the extracted folder, and the image comes
            // back byte for byte.
            Assert.Equal(app, File.ReadAllBytes(tempPath + upload.Value));
            Assert.Equal("release notes", File.ReadAllText(tempPath + read.info.ReleaseNotes));
        }

        [Fact]
        public void FirmwareCupWithEmptyBoardAndMinimumVersionBoxesIsReadBySelectFirmware()
        {
            // SelectFirmware loops over both lists: each is there, and the pack fits no board.
            update up = new update() { info = new updateInfo() { InstrumentType = "CR17X", Version = "2.5" } };
            string output = Folder("server");
            // Here the whole returned path is kept and passed straight to Extract.
            string pack = CupCreatorFirmware.Create(Folder("firmware"), "CR171", up, output);

            string tempPath = output + "CR171_2.5" + Path.DirectorySeparatorChar;
            GzCompression.Extract(tempPath, pack);
            update read;
            using (StreamReader sr = new StreamReader(tempPath + "update.xml"))
            {
                read = (update)new XmlSerializer(typeof(update)).Deserialize(sr);
            }
            // Neither list was set, yet each comes back with one entry: an empty board name and a
            // minimum version without a target.
            Assert.Equal(new[] { "" }, read.info.BoardRevision);
            Assert.Null(Assert.Single(read.info.MinVersion).target);
        }

        [Fact]
        public void InstallUpdatesAppliesTheActionsOfAnApplicableCup()
        {
            string updates = Folder("updates");
            string install = Folder("install");
            // The installed version, 1.0, is what the CUP's file entries are matched against by
            // their fromVersion.
            Write(install + ".version", "1.0");
            Write(install + "old.txt", "old");
            Write(install + "keep.txt", "keep");
            // install.xml in the updates folder gives the product name and the install path for
            // InstallUpdates to use.
            WriteInstallInfo(updates, install);
            // The bytes include a line feed (10) and a zero, so the comparison at the end shows
            // the file was copied as raw bytes.
            byte[] binary = { 1, 2, 3, 10, 10, 0 };
            MakeCup(updates, binary);

            // True here because the CUP applied; the next test shows false when nothing applies.
            Assert.True(Updater.InstallUpdates(updates, true));

            Assert.Equal("new a", File.ReadAllText(install + "a.txt"));
            Assert.Equal(binary, File.ReadAllBytes(install + Path.Combine("sub", "b.bin")));
            Assert.Equal("plugin c", File.ReadAllText(install + Path.Combine("plugins", "c.txt")));
            // c.txt lands only under plugins, not in the install root.
            Assert.False(File.Exists(install + "c.txt"));
            Assert.False(File.Exists(install + "old.txt"));
            // The entry from version 0.9 does not apply to 1.0.
            Assert.True(File.Exists(install + "keep.txt"));
        }

        [Fact]
        public void InstallUpdatesKeepsACupThatAppliesToNothingUntilItsVersionsAreThere()
        {
            string updates = Folder("updates");
            string install = Folder("install");
            Write(install + ".version", "1.0");
            WriteInstallInfo(updates, install);

            // 1.2 waits alone: its rows, from 1.1 and from 0.0 for zero.dll (not there yet, so at the
            // product's 1.0), apply to nothing: the CUP stays and 1.0 stays recorded.
            string source = Folder("source");
            // Folder gives MakeCup this same source folder further down, where it writes its own
            // files beside these two.
            Write(source + "d.txt", "new d");
            Write(source + "z.txt", "new z");
            // This descriptor gives each entry a fromVersion but no toVersion; the CUP's version
            // comes from the third argument.
            CupCreator.Create(source, "Prod", "1.2", new UpdateInfo()
            {
                files = new[]
                {
                    new UpdateFile() { name = "d.txt", fromVersion = "1.1", actions = new UpdateFileActions() { addFiles = new[] { "d.txt" } } },
                    new UpdateFile() { name = "zero.dll", fromVersion = "0.0", actions = new UpdateFileActions() { addFiles = new[] { "z.txt" } } },
                },
            }, updates);
            // False with nothing applied, and the CUP is left in place for a later run.
            Assert.False(Updater.InstallUpdates(updates, true));
            Assert.Equal("1.0", File.ReadAllText(install + ".version"));
            Assert.True(File.Exists(updates + "Prod_1.2.cup"));

            // zero.dll: an assembly whose file version is 0.0.0.0.
            AssemblyBuilder zero = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("zero"), AssemblyBuilderAccess.Save, install);
            zero.DefineDynamicModule("zero", "zero.dll");
            zero.DefineVersionInfoResource();
            zero.Save("zero.dll");
            // MakeCup adds the 1.0 to 1.1 CUP to the same updates folder, which completes the
            // chain 1.0, 1.1, 1.2.
            MakeCup(updates, new byte[] { 1 });

            // 1.1 goes first; then 1.2's row from 1.1 applies, and its row from 0.0 to zero.dll.
            Assert.True(Updater.InstallUpdates(updates, true));
            Assert.Equal("new d", File.ReadAllText(install + "d.txt"));
            Assert.Equal("new z", File.ReadAllText(install + "z.txt"));
            Assert.Equal("1.2", File.ReadAllText(install + ".version"));
            // Every CUP that was installed is removed from the updates folder.
            Assert.Empty(Directory.GetFiles(updates, "*.cup"));
        }

        [Fact]
        public void MonitorInstallsOnceTheProgramHasEnded()
        {
            string updates = Folder("updates");
            string install = Folder("install");
            Write(install + ".version", "1.0");
            WriteInstallInfo(updates, install);
            MakeCup(updates, new byte[] { 42 });

            // sleep 1 keeps a process running for about a second, so Monitor is handed the id of a
            // program that has not ended yet.
            using (Process program = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
            {
                // Monitor takes the process id as a string and the updates folder; HasExited being
                // true right after it returns shows it waited for the program before installing.
                Assert.True(Updater.Monitor(program.Id.ToString(), updates));
                Assert.True(program.HasExited);
            }
            Assert.Equal("new a", File.ReadAllText(install + "a.txt"));
        }

        [Fact]
        public void UpdateCheckerFindsAndDownloadsNewerUpdates()
        {
            string server = Folder("server");
            Write(server + "Prod_1.1.cup", "good");
            // The index mixes an older Prod CUP, a firmware line, another product and a line
            // ending in CRLF; only Prod_1.1 is both of product Prod and newer than 1.0.
            Write(server + "index.txt", "SW,Prod_0.9.cup," + Md5("old") + "\n"
                + "FW,CR171_2.4.1.cup," + Md5("fw") + "\n"
                + "SW,Other_3.0.cup," + Md5("other") + "\n"
                + "SW,Prod_1.1.cup," + Md5("good") + "\r\n");

            using (FileServer http = new FileServer(server))
            {
                // Each entry is an array whose first item is the CUP's file name.
                List<string[]> available = UpdateChecker.GetAvailableUpdates(http.Address, "Prod", new Version(1, 0));
                Assert.Equal(new[] { "Prod_1.1.cup" }, available.Select(u => u[0]));

                string downloads = Folder("downloads");
                // Download returns how many files it fetched, here one, into the downloads folder.
                Assert.Equal(1, UpdateChecker.Download(http.Address, available, downloads));
                Assert.Equal("good", File.ReadAllText(downloads + "Prod_1.1.cup"));
            }
        }

        [Fact]
        public void FirmwareDownloadSyncsTheCacheAndRetriesABadHash()
        {
            string server = Folder("server");
            Write(server + "T1_1.0.cup", "firmware one");
            Write(server + "T2_1.0.cup", "corrupt");
            // T2's file does not match its listed hash, T1's line ends in CRLF, and the SW line is
            // an update CUP, not firmware.
            Write(server + "index.txt", "FW,T1_1.0.cup," + Md5("firmware one") + "\r\nFW,T2_1.0.cup," + Md5("as published") + "\nSW,Prod_1.1.cup,0\n");

            // A static folder of PellefenFirmwareUpdater, outside root, so Dispose does not clear
            // it and this test deletes its own files.
            string cache = PellefenFirmwareUpdater.FIRMWARE_PATH;
            Directory.CreateDirectory(cache);
            // A pack that is not on the server, to show the download removes it from the cache.
            string stale = cache + "Stale_0.1.cup";
            File.WriteAllText(stale, "stale");
            // Saved so the finally block can restore the static address for other tests.
            string address = PellefenFirmwareUpdater.ServerAddress;
            try
            {
                using (FileServer http = new FileServer(server))
                {
                    PellefenFirmwareUpdater.ServerAddress = http.Address;
                    // The test then waits on the server's request count rather than on Download
                    // itself.
                    PellefenFirmwareUpdater.Download();

                    Stopwatch watch = Stopwatch.StartNew();
                    // Polls every 50 ms until T2 has been requested six times in all or 20 seconds
                    // have passed.
                    while (http.Count("/T2_1.0.cup") < 6 && watch.ElapsedMilliseconds < 20000)
                    {
                        Thread.Sleep(50);
                    }
                    // A short pause lets any further request arrive, so the exact count of six
                    // also shows the retries stop.
                    Thread.Sleep(300);
                    Assert.Equal(6, http.Count("/T2_1.0.cup"));
                }
                Assert.Equal("firmware one", File.ReadAllText(cache + "T1_1.0.cup"));
                // T2 never matched its hash, so none of it is kept in the cache.
                Assert.False(File.Exists(cache + "T2_1.0.cup"));
                Assert.False(File.Exists(stale));
                // Of the cached firmware, only T1 is listed as newer than 0.9.
                Assert.Equal(new[] { "T1_1.0.cup" }, PellefenFirmwareUpdater.GetAvailableUpdates(new Version(0, 9)));
            }
            finally
            {
                PellefenFirmwareUpdater.ServerAddress = address;
                File.Delete(cache + "T1_1.0.cup");
                File.Delete(stale);
            }
        }

        /// <summary>
        /// Makes an update CUP of product "Prod", 1.0 to 1.1, in the output folder: it adds a.txt and
        /// sub/b.bin, removes old.txt, copies c.txt to plugins/c.txt; a second file entry (from 0.9)
        /// would remove keep.txt.
        /// </summary>
        private string MakeCup(string output, byte[] binary)
        {
            string source = Folder("source");
            Write(source + "a.txt", "new a");
            Directory.CreateDirectory(source + "sub");
            File.WriteAllBytes(source + Path.Combine("sub", "b.bin"), binary);
            Write(source + "c.txt", "plugin c");
            // keep.txt is in the source folder but in no add or copy list.
            Write(source + "keep.txt", "not packed");

            UpdateInfo info = new UpdateInfo()
            {
                files = new[]
                {
                    new UpdateFile()
                    {
                        // The entry from 1.0 is the one that applies to an install at 1.0; the
                        // second, from 0.9, does not.
                        name = "a.txt", fromVersion = "1.0", toVersion = "1.1",
                        actions = new UpdateFileActions()
                        {
                            addFiles = new[] { "a.txt", Path.Combine("sub", "b.bin") },
                            removeFiles = new[] { "old.txt" },
                            copyFiles = new[] { Path.Combine("plugins", "c.txt") },
                        },
                    },
                    new UpdateFile()
                    {
                        name = "keep.txt", fromVersion = "0.9", toVersion = "1.1",
                        actions = new UpdateFileActions() { removeFiles = new[] { "keep.txt" } },
                    },
                },
            };
            return CupCreator.Create(source, "Prod", "1.1", info, output);
        }

        private static void WriteInstallInfo(string updates, string install)
        {
            using (StreamWriter writer = new StreamWriter(updates + "install.xml"))
            {
                new XmlSerializer(typeof(UpdateInstallInfo)).Serialize(writer, new UpdateInstallInfo() { productName = "Prod", installPath = install });
            }
        }

        private static string Md5(string text)
        {
            return Md5(Encoding.ASCII.GetBytes(text));
        }

        private static string Md5(byte[] data)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // Lower-case hex, two digits per byte, the form the index.txt lines in these tests
                // use.
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Serves the files of a folder on a loopback port and counts the requests per path.
        /// </summary>
        private sealed class FileServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly ConcurrentDictionary<string, int> counts = new ConcurrentDictionary<string, int>();
            private readonly Thread thread;

            public FileServer(string folder)
            {
                // Port 0 lets the system pick a free loopback port, which is read and then
                // released for HttpListener to use.
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                Address = "http://127.0.0.1:" + port + "/";
                // An HttpListener prefix must end in a slash, which Address does.
                listener.Prefixes.Add(Address);
                listener.Start();
                // Requests are served one at a time on a background thread, so a server that is
                // still running does not keep the test process alive.
                thread = new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try
                        {
                            // GetContext throws once Dispose stops the listener, and that ends the
                            // thread.
                            context = listener.GetContext();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        string path = context.Request.Url.AbsolutePath;
                        // Counted before the file lookup, so requests for missing files are
                        // counted too.
                        counts.AddOrUpdate(path, 1, (p, n) => n + 1);
                        // The unescaped path is appended to the folder, so /T1_1.0.cup serves the
                        // folder's T1_1.0.cup.
                        string file = folder + Uri.UnescapeDataString(path.TrimStart('/'));
                        if (File.Exists(file))
                        {
                            byte[] data = File.ReadAllBytes(file);
                            context.Response.ContentLength64 = data.Length;
                            context.Response.OutputStream.Write(data, 0, data.Length);
                        }
                        else
                        {
                            // A missing file gets status 404 and no body.
                            context.Response.StatusCode = 404;
                        }
                        context.Response.Close();
                    }
                }) { IsBackground = true };
                thread.Start();
            }

            public string Address { get; private set; }

            public int Count(string path)
            {
                int n;
                return counts.TryGetValue(path, out n) ? n : 0;
            }

            public void Dispose()
            {
                // Stopping makes the blocked GetContext call throw, which ends the serving thread.
                listener.Stop();
                listener.Close();
            }
        }
    }
}
