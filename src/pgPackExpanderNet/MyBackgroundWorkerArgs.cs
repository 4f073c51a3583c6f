/*
 * Finds a pack archive and prepares it for extraction onto the desktop. The archive can be a file
 * beside the executable, a fixed entry taken from a ZIP file, or a ZIP or pack embedded as a
 * manifest resource. Init reads the pack and run names from an INI file next to the executable and
 * must run before the local checks. One Check_ method then fills Src, Des, Len, AutoRun and Fr,
 * and sets Err on failure. After that, OnExecute copies each reader entry under Des, OnEnd
 * launches AutoRun, and OnCancel removes Des.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;

namespace pgPackExpanderNet
{
    class MyBackgroundWorkerArgs
    {
        /// <summary>
        /// Both names are filled by Init from the INI "data" section, with the shown defaults
        /// passed as fallbacks.
        /// </summary>
        private string pakName;
        private string runName;

        public string Src { get; set; }
        public string Des { get; set; }
        /// <summary>
        /// Len is the count of leading characters that OnExecute strips from each packed path to
        /// get a path relative to Des.
        /// </summary>
        public int Len { get; set; }
        public string AutoRun { get; set; }
        public string Err { get; set; }
        /// <summary>
        /// Fr is non-null only after Check_resource picks the embedded pack; OnEnd and OnCancel
        /// close it.
        /// </summary>
        public Stream Fr { get; set; }

        public void Init()
        {
            string fullName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string IniName = fullName.Replace(".exe", ".ini");
            // One 256-character buffer is reused for both reads, so each value is copied out with
            // ToString before the next call.
            StringBuilder temp = new StringBuilder(256);
            Oblabex.Func.IniFileHandler.GetPrivateProfileString("data", "pak", "SolnorelCD", temp, 256, IniName);
            this.pakName = temp.ToString();
            Oblabex.Func.IniFileHandler.GetPrivateProfileString("data", "run", @"Autorun\autorun.exe", temp, 256, IniName);
            this.runName = temp.ToString();
        }

        public bool Check_local_packed()
        {
            this.Src = GetPackFile(pakName);
            if (!File.Exists(this.Src))
            {
                this.Err = "Error:パックファイルが見つかりません。";
                return false;
            }
            if (Oblabex.Func.AFilePackReader.isPackFile(this.Src) == false)
            {
                this.Err = "Error:パックファイルが正しくありません。";
                return false;
            }
            string dir = Path.GetFileNameWithoutExtension(this.Src);
            // Len keeps the path without its extension plus one separator. For example,
            // "C:\app\Data.pak" (15) minus ".pak" (4) plus 1 gives 12, so "C:\app\Data\img\a.png"
            // becomes "img\a.png".
            this.Len = this.Src.Length - Path.GetExtension(this.Src).Length + 1;
            // Des is the desktop folder named after the pack, ending in a backslash.
            this.Des = GetDestinationFolder(dir);
            this.AutoRun = Path.Combine(this.Des, this.runName);
            this.Fr = null;
            return true;
        }

        public bool Check_local_zip()
        {
            // unzip
            this.Src = GetPackFile(pakName);
            if (!File.Exists(this.Src))
            {
                this.Err = "Error:ZIPファイルが見つかりません。";
                return false;
            }
            using (var archive = System.IO.Compression.ZipFile.OpenRead(this.Src))
            {
                // The entry name is fixed, so a missing entry only sets Err, and the check after
                // the using block returns false.
                var entry = archive.GetEntry("SolnorelCD-20180710.pak");
                if (entry == null)
                {
                    this.Err = "Error:ZIPファイルが見つかりません。";
                }
                else
                {
                    int i = this.Src.Length;
                    // The last four characters are replaced, so "C:\app\Pack.zip" is extracted to
                    // "C:\app\Pack.pak", overwriting any existing file.
                    string dstPath = this.Src.Substring(0, i - 4) + ".pak";
                    entry.ExtractToFile(dstPath, true);
                    this.Src = dstPath;
                    // Err is cleared so that a message left by an earlier call does not fail the
                    // check below.
                    this.Err = null;
                }
            }
            if (String.IsNullOrEmpty(this.Err) == false)
            {
                return false;
            }
            if (Oblabex.Func.AFilePackReader.isPackFile(this.Src) == false)
            {
                this.Err = "Error:パックファイルが正しくありません。";
                return false;
            }
            string dir = Path.GetFileNameWithoutExtension(this.Src);
            this.Len = this.Src.Length - Path.GetExtension(this.Src).Length + 1;
            this.Des = GetDestinationFolder(dir);
            this.AutoRun = Path.Combine(this.Des, this.runName);
            this.Fr = null;
            return true;
        }

        public bool Check_resource()
        {
            System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            bool isZip = true;
            // The ZIP resource is tried first; the pack resource is used only when no ZIP is
            // embedded.
            this.Fr = myAssembly.GetManifestResourceStream(pgPackExpanderNet.Properties.Resources.sZip);
            if (this.Fr == null)
            {
                this.Fr = myAssembly.GetManifestResourceStream(pgPackExpanderNet.Properties.Resources.sPack);
                if (this.Fr == null)
                {
                    return false;
                }
                isZip = false;
            }
            // The pack resource name must split into exactly three dot parts, and the middle one
            // is the base name. For example, "pgPackExpanderNet.Data.pak" gives Src "Data" and Len
            // 5, which strips "Data\".
            string[] r = pgPackExpanderNet.Properties.Resources.sPack.Split('.');
            if ((r == null) || (r.Length != 3))
            {
                return false;
            }
            this.Src = r[1];
            this.Len = this.Src.Length + 1;
            this.Des = GetDestinationFolder(this.Src);
            this.AutoRun = Path.Combine(this.Des, pgPackExpanderNet.Properties.Resources.sRun);
            if (isZip)
            {
                // Des already ends in a backslash, so the ZIP lands inside it, as in
                // "Desktop\Data\Data.zip".
                string zip = this.Des + r[1] + ".zip";
                // The folder must exist before FileMode.Create can write the ZIP into it.
                if (!Directory.Exists(this.Des))
                {
                    Oblabex.Func.DirHandler.createDirectory(this.Des);
                }
                CopyResourcesStream(this.Fr, zip);
                // The ZIP is now on disk, so the resource stream is no longer needed and Fr is
                // cleared.
                this.Fr.Close();
                this.Fr = null;
                string fname = r[1] + ".pak";
                if (UnzipFile(zip, fname))
                {
                    // The temporary ZIP is deleted only after a successful extraction; on failure
                    // it stays in Des.
                    File.Delete(zip);
                    this.Src = Path.Combine(this.Des, fname);
                    // Len is recomputed for the full extracted path using the same formula as the
                    // local file checks.
                    this.Len = this.Src.Length - Path.GetExtension(this.Src).Length + 1;
                    return true;
                }
                return false;
            }
            if (this.Fr == null)
            {
                return false;
            }
            // With the pack resource, Fr stays open for the reader and Src remains a bare base
            // name.
            return true;
        }
        /// <summary>
        /// Copies byte by byte until ReadByte returns -1, replacing any existing file; the result
        /// is always true.
        /// </summary>
        private bool CopyResourcesStream(System.IO.Stream fp, string fname)
        {
            System.IO.FileStream fout = new System.IO.FileStream(fname, FileMode.Create);
            int c;
            while ((c = fp.ReadByte()) != -1)
            {
                fout.WriteByte((byte)c);
            }
            fout.Close();
            return true;
        }

        /// <summary>
        /// Extracts the named entry into the ZIP's own folder, overwriting; returns false if the
        /// entry is missing.
        /// </summary>
        private bool UnzipFile(string zip, string fname)
        {
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                var entry = archive.GetEntry(fname);
                if (entry == null)
                {
                    return false;
                }
                string dst = Path.Combine(Path.GetDirectoryName(zip), fname);
                entry.ExtractToFile(dst, true);
            }
            return true;
        }

        /// <summary>
        /// A null name gives the executable path with ".exe" replaced by ".pak"; otherwise the name
        /// is combined with the executable's folder.
        /// </summary>
        private string GetPackFile(string packName)
        {
            string fullName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string path = null;
            if (packName == null)
            {
                path = fullName.Replace(".exe", ".pak");
            }
            else
            {
                path = Path.Combine(Path.GetDirectoryName(fullName), packName);
            }
            return path;
        }

        private string GetDestinationFolder(string dir)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string to = Path.Combine(path, dir);
            // The trailing backslash is relied on by the ZIP path concatenation in Check_resource
            // and by the prefix check in OnExecute.
            if (!to.EndsWith(@"\")) to += @"\";
            return to;
        }

        public void OnExecute(Oblabex.Func.AFileIO reader, int i)
        {
            string srcPath = reader.getFile(i);
            // The reader's path must be at least Len characters long, or Substring throws.
            string file = srcPath.Substring(this.Len);
            string baseDir = Path.GetFullPath(this.Des);
            string dst = Path.GetFullPath(Path.Combine(baseDir, file));
            // Entries that resolve outside Des, such as ones using "..\", are skipped silently.
            if (!dst.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Oblabex.Func.DirHandler.createDirectory(dst);
            // A file is copied only when compare reports a difference from the existing
            // destination.
            if (reader.compare(i, dst) != 0)
            {
                reader.copy(i, dst);
                if (File.Exists(dst))
                {
                    Oblabex.Func.DirHandler.checkWritable(dst);
                }
            }
        }

        public void OnEnd()
        {
            if (this.Fr != null)
            {
                this.Fr.Close();
                this.Fr = null;
            }
            try
            {
                // A launch failure is stored in Err instead of being thrown.
                Process.Start(this.AutoRun);
            }
            catch
            {
                this.Err = "Start process canceled.";
            }
        }

        public void OnCancel()
        {
            if (this.Fr != null)
            {
                this.Fr.Close();
                this.Fr = null;
            }
            // Cancelling deletes the whole destination, including files already copied; a failure
            // is stored in Err.
            if (Directory.Exists(this.Des))
            {
                try
                {
                    Oblabex.Func.DirHandler.DeleteDirectory(this.Des);
                }
                catch (Exception ex)
                {
                    this.Err = ex.Message;
                }
            }
        }
    }
}
