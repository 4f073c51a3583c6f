/*
 * Walks a directory tree and hands each file or folder path to one or more ATextPaper sinks.
 * AFilePackWriter is such a sink: it appends every file under its folder to a .pak stream. It
 * writes a start header when constructed, one entry or shortcut header per textout call, and the
 * end header on Close. Close must be called, or a reader never finds the end of the pack.
 */
using System;
using System.IO;

namespace Oblabex.Func
{
    public class ATextPaper
    {
        /// <summary>
        /// Returning a negative value makes ATextDirWriter stop the walk and return that value.
        /// </summary>
        virtual public int textout(string s)
        {
            return 0;
        }
    }

    public class AFilePackWriter : ATextPaper
    {
        AFileDupChecker m_dup;
        string m_pack;
        string m_folder;
        FileStream m_fw;

        public AFilePackWriter(string packfile, string folder)
        {
            m_dup = new AFileDupChecker();
            m_pack = packfile;
            m_folder = folder;
            try
            {
                // FileMode.Create truncates an existing pack. If opening the pack or writing the
                // start header fails, the stream is closed and the exception rethrown.
                m_fw = new FileStream(packfile, FileMode.Create, FileAccess.Write);
                _header_file_packer_writer x = new _header_file_packer_writer();
                x.init_as_sof();
                x.writeData(m_fw, null);
            }
            catch
            {
                if (m_fw != null)
                    m_fw.Close();
                m_fw = null;
                throw;
            }
        }

        public void Close()
        {
            _header_file_packer_writer x = new _header_file_packer_writer();
            x.writeData(m_fw, null);
            m_fw.Close();
        }

        public override int textout(string fname)
        {
            //単純比較
            if (fname.Substring(0, m_folder.Length) != m_folder)
                return -1;

            _header_file_packer_writer h = new _header_file_packer_writer();
            // Stores the path minus the folder prefix: folder C:\d and file C:\d\x\y.txt store
            // \x\y.txt. The reader appends that to the pack name without .pak.
            byte[] s = h.setFileData(fname, m_folder.Length);
            //byte[]に持って行って（改竄なし）長さ比較の上で同一情報を処理する
            if (s != null)
            {
                // If an identical earlier file exists, this entry becomes a header pointing at
                // that file's header, and no data is written for it.
                _ZRecord zz = m_dup.check(h.fileSize, h.fileDate, s, h.offsetNextHeader(), h.offsetFile());
                if (zz != null)
                {
                    h.asShortcut(zz.headerPos);
                }
            }
            h.writeData(m_fw, s);
            return 0;
        }

        public static string calcPackFileName(string folder)
        {
            return folder + ".pak";
        }
    }


    public class ATextDirWriter
    {
        /// <summary>
        /// call ATextPaper.textout() per file
        /// </summary>
        /// <param name="src">target folder/directory</param>
        /// <param name="wild">wildcard string. [file present can have various pattern.like *.exe|*.bat|*.dll|*.inf]</param>
        /// <param name="paper">pages</param>
        /// <returns></returns>
        static public int file_writer(string src, string wild, params ATextPaper[] paper)
        {
            // Each file goes to every paper in order. The first negative status ends the walk and
            // is returned; otherwise the number of files is returned.
            string[] files = Directory.GetFiles(src, wild, SearchOption.AllDirectories);

            for (int i = 0; i < files.Length; i++)
            {
                for (int j = 0; j < paper.Length; j++)
                {
                    int st = paper[j].textout(files[i]);
                    if (st < 0)
                        return st;
                }
            }

            return files.Length;
        }

        static public int folder_writer(string src, string wild, params ATextPaper[] paper)
        {
            string[] folders = Directory.GetDirectories(src, wild, SearchOption.AllDirectories);

            for (int i = 0; i < folders.Length; i++)
            {
                for (int j = 0; j < paper.Length; j++)
                {
                    int st = paper[j].textout(folders[i]);
                    if (st < 0)
                        return st;
                }
            }

            return folders.Length;
        }
    }
}
