/*
 * Drives MyBackgroundWorkerArgs the way the form does. A two-file folder with fixed write times is
 * packed beside the test assembly, or wrapped in a ZIP there. Init and a Check_local_* call then
 * locate it, and OnExecute runs once per entry to expand it into SolnorelCD on the desktop. The
 * pack, INI and desktop folder are fixed paths shared by all tests, so parallel runs are switched
 * off and Dispose removes what a test leaves behind.
 */
using System;
using System.IO;
using System.IO.Compression;
using Oblabex.Func;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pgPackExpanderNet.Tests
{
    /// <summary>
    /// The program's jobs as Form1 joins them: a pack or a ZIP beside the built exe, named by the
    /// INI beside it, expanded by the loop that backgroundWorker1_DoWork runs.
    /// </summary>
    public class ExpandTests : IDisposable
    {
        /// <summary>
        /// The folder the program's assembly loads from; the tests put the pack and INI here for
        /// Init and the Check_local_* calls to find.
        /// </summary>
        internal static readonly string ExeDir = Path.GetDirectoryName(typeof(MyBackgroundWorkerArgs).Assembly.Location);
        /// <summary>
        /// One fixed local time is given to every source file, so expanded copies can be checked
        /// against it and an edited copy can be given the same time again.
        /// </summary>
        internal static readonly DateTime Stamp = new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Local);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own scratch folder.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "pgPackTests-" + Guid.NewGuid().ToString("N"));
        readonly string desktopFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SolnorelCD");
        readonly string besidePak = Path.Combine(ExeDir, "SolnorelCD.pak");

        /// <summary>
        /// File.Delete does not throw when the pack is already gone, as it is after the ZIP test.
        /// </summary>
        public void Dispose()
        {
            foreach (string dir in new[] { work, desktopFolder })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            File.Delete(besidePak);
        }

        internal static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // Set after writing, because writing stamps the file with the current time.
            File.SetLastWriteTime(path, Stamp);
        }

        /// <summary>A folder SolnorelCD under parent with two files, one in a subfolder.</summary>
        internal static string MakeFolder(string parent)
        {
            string folder = Path.Combine(parent, "SolnorelCD");
            WriteFile(Path.Combine(folder, "readme.txt"), "hello");
            WriteFile(Path.Combine(folder, "Autorun", "autorun.exe"), "installer");
            return folder;
        }

        internal static string Pack(string folder, string pak)
        {
            // Close must come before any reader opens the same pack.
            AFilePackWriter writer = new AFilePackWriter(pak, folder);
            ATextDirWriter.file_writer(folder, "*", writer);
            writer.Close();
            return pak;
        }

        /// <summary>The loop of Form1.backgroundWorker1_DoWork.</summary>
        internal static void Expand(MyBackgroundWorkerArgs args, AFileIO pack)
        {
            // Count is read on each pass; every entry goes through OnExecute, as in the form's
            // worker loop.
            for (int i = 0; i < pack.Count(); i++)
                args.OnExecute(pack, i);
        }

        static void Expand(MyBackgroundWorkerArgs args)
        {
            // After either Check_local_* call, Src must name something AFilePackReader can open;
            // the ZIP test shows this holds for a pack found inside a ZIP too.
            AFileIO pack = new AFilePackReader(args.Src);
            Expand(args, pack);
            pack.Close();
        }

        internal static void AssertExpanded(string folder)
        {
            string readme = Path.Combine(folder, "readme.txt");
            Assert.Equal("hello", File.ReadAllText(readme));
            // Checks that the copy took the pack's write time, not the time of the expansion.
            Assert.Equal(Stamp, File.GetLastWriteTime(readme));
            Assert.Equal("installer", File.ReadAllText(Path.Combine(folder, "Autorun", "autorun.exe")));
        }

        /// <summary>A file changed but left with the pack's write time is not written again.</summary>
        internal static void AssertRerunRewritesNothing(string folder, Action rerun)
        {
            string readme = Path.Combine(folder, "readme.txt");
            // "kept" is four bytes against the five of "hello", so the assertion shows that a
            // different size alone does not cause a rewrite when the write time matches.
            File.WriteAllText(readme, "kept");
            File.SetLastWriteTime(readme, Stamp);
            rerun();
            Assert.Equal("kept", File.ReadAllText(readme));
        }

        /// <summary>Init and Check_local_packed, as Run starts, with a pack beside the exe.</summary>
        MyBackgroundWorkerArgs StartWithPackBesideExe()
        {
            // The pack has to exist before Init, since Check_local_packed looks for it beside the
            // exe.
            Pack(MakeFolder(work), besidePak);
            MyBackgroundWorkerArgs args = new MyBackgroundWorkerArgs();
            args.Init();
            Assert.True(args.Check_local_packed());
            return args;
        }

        [Fact]
        public void Run_expands_the_pack_beside_the_exe_and_a_second_pass_rewrites_nothing()
        {
            MyBackgroundWorkerArgs args = StartWithPackBesideExe();
            Expand(args);
            AssertExpanded(desktopFolder);
            AssertRerunRewritesNothing(desktopFolder, () => Expand(args));
        }

        [Fact]
        public void Without_a_pack_Check_local_packed_fails_with_its_message()
        {
            MyBackgroundWorkerArgs args = new MyBackgroundWorkerArgs();
            args.Init();
            Assert.False(args.Check_local_packed());
            // Check_local_packed reports its failure through Err as well as its return value.
            Assert.Equal("Error:パックファイルが見つかりません。", args.Err);
        }

        [Fact]
        public void Exit_during_a_run_removes_the_destination_folder()
        {
            MyBackgroundWorkerArgs args = StartWithPackBesideExe();
            // A single OnExecute call is enough to create the destination folder.
            args.OnExecute(new AFilePackReader(args.Src), 0);
            Assert.True(Directory.Exists(desktopFolder));

            // OnCancel deletes the whole destination, including what was already expanded.
            args.OnCancel();
            Assert.False(Directory.Exists(desktopFolder));
        }

        [Fact]
        public void Run_expands_the_pack_inside_a_zip_beside_the_exe()
        {
            // The INI is shared by all tests, so its shipped text is saved here and written back
            // in finally.
            string ini = Path.Combine(ExeDir, "pgPackExpanderNet.ini");
            string shipped = File.ReadAllText(ini);
            string zip = Path.Combine(ExeDir, "SolnorelCD.zip");
            try
            {
                File.WriteAllText(ini, "[data]\npak=SolnorelCD.zip\nrun=Autorun\\autorun.exe\n");
                // This pack is built in the scratch folder, not beside the exe, so only the route
                // through the ZIP can find it.
                string pak = Pack(MakeFolder(work), Path.Combine(work, "SolnorelCD.pak"));
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    archive.CreateEntryFromFile(pak, "SolnorelCD-20180710.pak");
                MyBackgroundWorkerArgs args = new MyBackgroundWorkerArgs();
                args.Init();
                // The pack check fails first, and the ZIP check is then made on the same args, in
                // the order Run follows.
                Assert.False(args.Check_local_packed());
                Assert.True(args.Check_local_zip());

                Expand(args);
                AssertExpanded(desktopFolder);
            }
            finally
            {
                File.WriteAllText(ini, shipped);
                File.Delete(zip);
            }
        }
    }
}
