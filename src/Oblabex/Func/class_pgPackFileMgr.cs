/*
 * Defines the .pak layout and both ends of it: a start header, then one header per file followed
 * by its UTF-16 name and bytes, then an end header. On the write side, AFileDupChecker predicts
 * each header's offset. A file identical to an earlier one (same size, date, byte sum and SHA-256)
 * is then stored as a shortcut header naming the earlier header's offset. The reader parses every
 * header up front into a list. It copies an entry by seeking to its data, or to the data of the
 * header a shortcut points at. AFileIO is the common interface that a directory listing and a pack
 * both present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace Oblabex.Func
{
    class _ZRecord
    {
        UInt32 fileSize;	// Size of file (bytes)
        Int64 fileDate;	// Last modification date of file
        UInt32 fileSum;
        byte[] digest;	// SHA-256 of the data: the sum alone matches the same bytes in another order
        UInt32 index;
        /// <summary>
        /// Stream offset of the header that holds this file's bytes, as predicted by
        /// AFileDupChecker; a shortcut copies it into shortcutPos.
        /// </summary>
        public UInt32 headerPos;

        public _ZRecord()
        {
            fileSize = 0;
            fileDate = 0;
            fileSum = 0;
            headerPos = 0;
            index = 0;
        }

        public _ZRecord(int ii)
        {
            fileSize = 0;
            fileDate = 0;
            fileSum = 0;
            index = (UInt32)ii;
            headerPos = 0;
        }

        /// <summary>
        /// Sums and hashes only the first s bytes of p, so p must hold at least s bytes; the byte
        /// sum wraps modulo 2^32.
        /// </summary>
        public void init(UInt32 s, Int64 d, byte[] p, UInt32 pos)
        {
            fileSize = s;
            fileDate = d;
            headerPos = pos;
            UInt32 ss = 0;
            for (UInt32 i = 0; i < s; i++)
            {
                ss += p[i];
            }
            fileSum = ss;
            digest = System.Security.Cryptography.SHA256.Create().ComputeHash(p, 0, (int)s);
        }

        public bool isEqual(_ZRecord p)
        {
            if (fileSize != p.fileSize)
                return false;
            if (fileDate != p.fileDate)
                return false;
            if (fileSum != p.fileSum)
                return false;
            if (!digest.SequenceEqual(p.digest))
                return false;
            return true;
        }

        public int hash()
        {
            // The bucket is the byte-wise sum of the 8 bytes of size + date + sum, wrapping within
            // a byte, so it falls in 0..255. For example, a total of 0x0102 gives 0x02 + 0x01 = 3.
            Int64 sum = fileSize + fileDate + fileSum;
            byte[] b = BitConverter.GetBytes(sum);
            byte x = 0;
            for (int i = 0; i < b.Length; i++)
            {
                x += b[i];
            }
            return (x % 256);
        }
    }

    class AFileDupChecker
    {
        /// <summary>
        /// 256 buckets of _ZRecord, indexed by hash(). A record is added only when no equal one is
        /// already present.
        /// </summary>
        ArrayList[] m_tbl;
        int m_count;
        /// <summary>
        /// Offset the next header will have in the pack. It starts at 24, the size of the start
        /// header.
        /// </summary>
        UInt32 m_pos;

        public AFileDupChecker()
        {
            m_tbl = new ArrayList[256];
            m_count = 0;
            m_pos = _header_file_packer.Sizeof_header_V2();
            for (int i = 0; i < m_tbl.Length; i++)
            {
                m_tbl[i] = new ArrayList();
            }
        }

        public int index()
        {
            return m_count;
        }

        /// <summary>
        /// Must be called once per written entry, in write order, or m_pos drifts from the real
        /// offsets. A match returns the earlier record and advances by shortcutLen (header plus
        /// name). A new file is stored and advances by entryLen (header, name and data). Example: a
        /// 24-byte header, a 12-byte name and 100 data bytes at offset 24 put the next header at
        /// 160, or at 60 for a duplicate.
        /// </summary>
        public _ZRecord check(UInt32 fileSize, Int64 fileDate, byte[] data, UInt32 entryLen, UInt32 shortcutLen)
        {
            _ZRecord x = new _ZRecord(m_count);
            x.init(fileSize, fileDate, data, m_pos);

            int xx = x.hash();
            ArrayList zz = m_tbl[xx];
            for (int i = 0; i < zz.Count; i++)
            {
                _ZRecord z = (_ZRecord)zz[i];
                if (z.isEqual(x))
                {
                    m_count++;
                    m_pos += shortcutLen;
                    return z;
                }
            }

            zz.Add(x);
            m_count++;
            m_pos += entryLen;

            return null;
        }
    }
    /// <summary>
    /// pack file io I/F
    /// </summary>
    public class AFileIO
    {
        /// <summary>
        /// These base versions describe an empty source: no entries, no index, no file, and 0 from
        /// compare and copy.
        /// </summary>
        public virtual int Count()
        {
            return 0;
        }

        public virtual int getIndex(string fname)
        {
            return -1;
        }

        public virtual string getFile(int idx)
        {
            return null;
        }

        public virtual int compare(int idx, string des)
        {
            return 0;
        }

        public virtual int copy(int idx, string des)
        {
            return 0;
        }

        public virtual void Close()
        {
        }
    }

    public class AFileReader:AFileIO
    {
        string[] m_files;
        int m_idx;

        /// <summary>
        /// Lists every file under src recursively. Positions in this array serve as the entry
        /// indexes.
        /// </summary>
        public AFileReader(string src)
        {
            m_files = Directory.GetFiles(src, "*.*", SearchOption.AllDirectories);
        }

        public override int Count()
        {
            return m_files.Count();
        }

        public override string getFile(int idx)
        {
            m_idx = idx;
            return m_files[idx];
        }

        public override int getIndex(string fname)
        {
            // Returns the index last passed to getFile; fname is not used.
            return m_idx;
        }

        public override int compare(int idx, string des)
        {
            // Returns 1 when des is newer than the source file, -1 when it is older, and 0 when
            // they are within 2 seconds.
            return DirHandler.compareFileDate(des, m_files[idx]);
        }

        public override int copy(int idx, string des)
        {
            File.Copy(m_files[idx], des, true);
            return 0;
        }
    }

    class _header_file_packer
    {
        /// <summary>
        /// On disk the header holds headerSize, shortcutPos, fileSize, the date, then fnameSize,
        /// followed by the name and the file bytes. The date takes 8 bytes in the 24-byte V2 header
        /// and 4 bytes in the 20-byte V1 header. All integers use BitConverter byte order.
        /// </summary>
        public UInt32 headerSize;	// headerの大きさ
        public UInt32 shortcutPos;	// 同一ファイルの場合参照先ヘッダー位置
        public UInt32 fileSize;		// Size of file (bytes)
        public Int64 fileDate;		// Last modification date of file
        public UInt32 fnameSize;	// filename length (byte)
        /// <summary>
        /// Set from the stream position when a header is read or written; it is not stored on disk.
        /// </summary>
        public Int64 headerPos;		// file read position
        public string fname;

        public static UInt32 Sizeof_header_V2()
        {
            return 24;
        }

        public static UInt32 Sizeof_header_V1()
        {
            return 20;
        }

        public void dump()
        {
        }

        public bool isValid()
        {
            if (headerSize != Sizeof_header_V2() && headerSize != Sizeof_header_V1())
                return false;
            return true;
        }

        public bool isSOF()
        {
            // Start and end headers both have no name and no data, and differ only by fileDate:
            // 913 for the start, 0 for the end.
            if (fileSize != 0 || fnameSize != 0 || fileDate != 913)
                return false;
            return true;
        }

        public bool isEOF()
        {
            if (fileSize != 0 || fnameSize != 0 || fileDate != 0)
                return false;
            return true;
        }

        public bool isShortcut()
        {
            // A shortcut has a nonzero target offset and no data of its own.
            if (shortcutPos <= 0 || fileSize != 0)
                return false;
            return true;
        }

        public bool isShortcutRoot(_header_file_packer h)
        {
            if (h.shortcutPos != headerPos)
                return false;
            return true;
        }

        /// <summary>
        /// Offsets are relative to headerPos: the name follows the header, the data follows the
        /// name, and the next header follows the data.
        /// </summary>
        public UInt32 offsetFileName()
        {
            return headerSize;
        }

        public UInt32 offsetFile()
        {
            return offsetFileName() + fnameSize;
        }

        public UInt32 offsetNextHeader()
        {
            return offsetFile() + fileSize;
        }

        public DateTime getFileDate()
        {
            // V2 dates are DateTime.ToBinary values. V1 dates are DOS date and time words,
            // converted through DirHandler.
            if (headerSize == Sizeof_header_V2())
                return DateTime.FromBinary(fileDate);
            else
                return DirHandler.ConvertDosDateTime((UInt32)fileDate);
        }

        private UInt32 ReadUInt32(Stream fp)
        {
            byte[] bb = new byte[4];
            fp.Read(bb, 0, 4);
            return BitConverter.ToUInt32(bb, 0);
        }

        private Int64 ReadLong(Stream fp)
        {
            byte[] bb = new byte[8];
            fp.Read(bb, 0, 8);
            return BitConverter.ToInt64(bb, 0);
        }

        private string ReadString(Stream fp, UInt32 len)
        {
            string x;

            byte[] bb = new byte[fnameSize];
            fp.Read(bb, 0, (int)fnameSize);
            x = System.Text.Encoding.Unicode.GetString(bb);

            // Drops one trailing NUL character when the name was stored with a terminator.
            if (x[x.Length - 1] == 0)
                x = x.Substring(0, x.Length - 1);

            return x;
        }

        /// <summary>
        /// Skips the data so the stream ends at the next header, which lets repeated calls walk the
        /// pack.
        /// </summary>
        public void readHeader(Stream fp)
        {
            headerPos = fp.Position;
            headerSize = ReadUInt32(fp);
            shortcutPos = ReadUInt32(fp);
            fileSize = ReadUInt32(fp);
            if (headerSize == Sizeof_header_V2())
                fileDate = ReadLong(fp);
            else 
                fileDate = ReadUInt32(fp);
            fnameSize = ReadUInt32(fp);
            if (fnameSize > 0)
            {
                fname = ReadString(fp, fnameSize);
            }
            else
            {
                fname = null;
            }
            if (fileSize > 0)
            {
                fp.Seek((int)fileSize, SeekOrigin.Current);
            }
        }

        public byte[] readData(Stream fp)
        {
            byte[] bb = new byte[fileSize];

            // Seeks to an absolute position, so it works wherever the stream currently is, and
            // leaves the stream just after the data.
            fp.Seek(headerPos + offsetFile(), SeekOrigin.Begin);
            fp.Read(bb, 0, (int)fileSize);

            return bb;
        }
    }

    class _header_file_packer_writer : _header_file_packer
    {
        public _header_file_packer_writer()
        {
            // A new writer header is an end header until init_as_sof, asShortcut or setFileData
            // changes it.
            init_as_eof();
        }

        private void WriteUInt32(FileStream fw, UInt32 v)
        {
            byte[] bb = BitConverter.GetBytes(v);
            fw.Write(bb, 0, bb.Length);
        }

        private void WriteLong(FileStream fw, Int64 v)
        {
            byte[] bb = BitConverter.GetBytes(v);
            fw.Write(bb, 0, bb.Length);
        }

        private void WriteString(FileStream fw, string v)
        {
            byte[] bb = System.Text.Encoding.Unicode.GetBytes(v);
            fw.Write(bb, 0, bb.Length);
        }

        public void writeData(FileStream fw, byte[] data)
        {
            headerPos = fw.Position;
            WriteUInt32(fw, headerSize);
            WriteUInt32(fw, shortcutPos);
            WriteUInt32(fw, fileSize);
            // The date is always written as 8 bytes, matching the V2 headerSize that init_as_eof
            // sets.
            WriteLong(fw, fileDate);
            WriteUInt32(fw, fnameSize);
            if (fnameSize > 0)
                WriteString(fw, fname);
            // A shortcut has fileSize 0, so no data is written for it even when data is passed.
            if (fileSize != 0 && data != null)
            {
                //ヘッダーと取得ファイルは1:1 だと信じたい！
                fw.Write(data, 0, data.Length);
            }
        }

        void init_as_eof()
        {
            headerSize = Sizeof_header_V2();
            shortcutPos = 0;
            fileSize = 0;
            fileDate = 0;
            fnameSize = 0;
        }

        public void init_as_sof()
        {
            init_as_eof();
            fileDate = 913;
        }

        public void asShortcut(UInt32 pos)
        {
            shortcutPos = pos;
            fileSize = 0;
        }

        public byte[] setFileData(string fn, int len)
        {
            // len is the length of the folder prefix. fnameSize counts UTF-16 bytes, so a
            // 6-character name takes 12.
            fname = fn.Substring(len);
            byte[] bb = System.Text.Encoding.Unicode.GetBytes(fname);
            fnameSize = (UInt32)bb.Length;
            FileInfo fi = new FileInfo(fn);
            fileSize = (UInt32)fi.Length;
            DateTime d = File.GetLastWriteTime(fn);
            // The local write time is stored with ToBinary so that getFileDate can restore it.
            fileDate = d.ToBinary();
            FileStream fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
            
            if (fs != null)
            {
                // Reads the whole file into a single buffer of fileSize bytes.
                byte[] data = new byte[fileSize];
                fs.Read(data, 0, data.Length);
                fs.Close();
                return data;
            }
            return null;
        }
    }

    /// <summary>
    /// pack file reader
    /// </summary>
    public class AFilePackReader:AFileIO
    {
        List<_header_file_packer> m_files;
        int m_idx;
        string m_src;
        Stream m_fr;

        byte[] getData(int idx)
        {
            // A shortcut's bytes come from the earlier entry whose header sits at its shortcutPos.
            // If none matches, null is returned and copy writes an empty file.
            if (m_files[idx].isShortcut())
            {
                for (int i = 0; i < idx; i++)
                {
                    if (m_files[i].isShortcutRoot(m_files[idx]))
                    {
                        return m_files[i].readData(m_fr);
                    }
                }
            }
            else
            {
                return m_files[idx].readData(m_fr);
            }

            return null;
        }

        /// <summary>
        /// file pack reader from pack file name
        /// </summary>
        /// <param name="pak">package file(XXX.pak)</param>
        public AFilePackReader(string pak)
        {
            m_files = new List<_header_file_packer>();
            m_src = AFilePackReader.gFolderName(pak);
            // The pack is parsed fully here. Without a start header the list stays empty;
            // otherwise every header up to the end header is kept, in order.
            m_fr = new FileStream(pak, FileMode.Open, FileAccess.Read);
            if (m_fr != null)
            {
                _header_file_packer h = new _header_file_packer();
                h.readHeader(m_fr);
                if (h.isSOF())
                {
                    h = new _header_file_packer();
                    h.readHeader(m_fr);
                    while (!h.isEOF())
                    {
                        m_files.Add(h);
                        h = new _header_file_packer();
                        h.readHeader(m_fr);
                    }
                }
            }
        }

        /// <summary>
        /// file pack reader from stream
        /// </summary>
        /// <param name="fr">already opend pack file stream</param>
        /// <param name="folder">destination folder</param>
        public AFilePackReader(Stream fr, string folder)
        {
            m_files = new List<_header_file_packer>();
            m_src = folder;
            // Parses the same way as the path constructor, but on a stream the caller opened;
            // Close closes this stream too.
            m_fr = fr;
            if (m_fr != null)
            {
                _header_file_packer h = new _header_file_packer();
                h.readHeader(m_fr);
                if (h.isSOF())
                {
                    h = new _header_file_packer();
                    h.readHeader(m_fr);
                    while (!h.isEOF())
                    {
                        m_files.Add(h);
                        h = new _header_file_packer();
                        h.readHeader(m_fr);
                    }
                }
            }
        }

        public override void Close()
        {
            m_fr.Close();
        }

        public override int Count()
        {
            return m_files.Count();
        }

        public override int copy (int idx, string des)
        {
            _header_file_packer h = m_files[idx];
            byte[] data = null;
            using (BinaryWriter writer = new BinaryWriter(File.Create(des)))
            {
                data = getData(idx);
                if (data != null)
                {
                    writer.Write(data);
                }
            }
            // The time is set after the using block has closed the file, so the earlier writes
            // cannot replace it.
            File.SetLastWriteTime(des, h.getFileDate());
            return 0;
        }

        public override string getFile(int idx)
        {
            m_idx = idx;
            // The entry name is appended to the destination folder and must resolve to that folder
            // or below, compared case-insensitively. A name such as \..\x resolves outside and
            // throws InvalidDataException.
            string path = m_src + m_files[idx].fname;
            string root = Path.GetFullPath(string.IsNullOrEmpty(m_src) ? "." : m_src)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("pack entry is outside the destination folder: " + m_files[idx].fname);
            }
            return path;
        }

        public override int getIndex(string fname)
        {
            return m_idx;
        }

        public override int compare(int idx, string des)
        {
            _header_file_packer h = m_files[idx];
            DateTime d = h.getFileDate();
            DateTime t = File.GetLastWriteTime(des);
            double r = (d - t).TotalSeconds;
            // Returns 0 within 2 seconds, 1 when the packed date is newer than des, and -1
            // otherwise.
            if (Math.Abs(r) < 2)
                return 0;
            else if (d <= t)
                return -1;
            return 1;
        }

        public static string gPackFileName(string src)
        {
            string f;
            int x = src.Length;
            // Drops one trailing backslash before adding .pak, so C:\d\ gives C:\d.pak.
            if (src[x - 1] == '\\')
                f = src.Substring(0, x - 1);
            else
                f = src;
            f += ".pak";
            return f;
        }

        public static bool isPackFile(string src)
        {
            int x = src.Length;
            // Requires more than four characters, so .pak alone is not a pack; the suffix match
            // ignores case.
            if (x > 4 && (string.Compare(src.Substring(x - 4), ".pak", true) == 0))
                return true;
            return false;
        }

        public static string gFolderName(string pak)
        {
            int x = pak.Length;
            // Drops the last four characters without checking them, so C:\d.pak gives C:\d.
            return pak.Substring(0, x - 4);
        }
    }
}
