/*
 * Wraps Win32 kernel32 calls and small helpers for the packer. They cover reading and writing .ini
 * values, expanding %NAME% references from the process environment, comparing file write times,
 * joining and creating paths, converting DOS-style timestamps, and deleting a directory tree even
 * when parts of it are read-only. The classes hold no fields and every method is static, so each
 * call stands alone and callers may use them in any order.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Oblabex.Func
{
    /// <summary>
    /// .ini file handler using "kernel32.dll"
    /// </summary>
    class IniFileHandler
    {
        //オプションファイルハンドラ
        [DllImport("KERNEL32.DLL")]

        public static extern uint GetPrivateProfileString(
        string lpAppName,      // セクション名
        string lpKeyName,      // キー名
        string lpDefault,      // 初期値
        StringBuilder lpReturnedString, // 戻り値
        uint nSize,          // コピーするバッファサイズ
        string lpFileName    // .iniファイルの名前
        );

        //文字配列で返すバージョン

        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringA")]
        public static extern uint GetPrivateProfileStringByByteArray(
                String lpAppName, // セクション名
                String lpKeyName, // キー名
                String lpDefault, // 初期値
                Byte[] lpReturnedString, // 戻り値
                uint nSize, // コピーするバッファサイズ
                String lpFileName // .iniファイルの名前
                );

        //整数で返すバージョン

        [DllImport("KERNEL32.DLL")]

        public static extern int GetPrivateProfileInt(
            string lpAppName,   // セクション名
            string lpKeyName,   // キー名
            int nDefault,       // 初期値
            string lpFileName   // .iniファイルの名前
            );

        //文字列で保存する

        [DllImport("KERNEL32.DLL")]
        public static extern uint WritePrivateProfileString(
            string lpAppName,    // セクション名
            string lpKeyName,    // キー名
            string lpString,     // 設定する値
            string lpFileName    // .iniファイルの名前
            );
    }

    /// <summary>
    /// 環境変数ハンドラ。％%で囲まれた文字を環境変数の値に置き換える
    /// </summary>
    class EnvHandler
    {
        //Environment Variable Call Window API
        [DllImport("Kernel32.dll")]

        public static extern bool SetEnvironmentVariable(string name, string val);

        /// <summary>
        /// Win32 returns 0 when the variable is not set. When the buffer is too small it returns
        /// the size it needs, terminator included. expand relies on both cases.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern UInt32 GetEnvironmentVariable(string name, StringBuilder sb, UInt32 sbLen);

        public static void put(string name, string val)
        {
            SetEnvironmentVariable(name, val);
        }

        /// <summary>
        /// Replaces each %NAME% pair whose variable has a non-empty value and leaves the other
        /// pairs as they are. It returns once no complete pair remains. After a substitution the
        /// scan resumes at the same index, so the inserted value is scanned too; after an unset
        /// name it resumes just past the closing %. Example with A set to c and Z unset: %Z%%A%\b
        /// keeps %Z% and gives %Z%c\b.
        /// </summary>
        public static string expand(string path)
        {
            int sp = 0;
            while (true)
            {
                sp = path.IndexOf('%', sp);
                if (sp < 0)
                    return (path);
                else
                {
                    int ep = path.IndexOf('%', sp + 1);
                    if (ep < 0)
                        return (path);
                    else
                    {
                        StringBuilder env = new StringBuilder(256);
                        UInt32 reg;
                        reg = GetEnvironmentVariable(path.Substring(sp + 1, ep - sp - 1), env, (UInt32)env.Capacity);
                        // A call that did not fit reports the size it needs, so the buffer is
                        // rebuilt at that size and the call is repeated once.
                        if (reg > env.Capacity)
                        {
                            env = new StringBuilder((int)reg);
                            reg = GetEnvironmentVariable(path.Substring(sp + 1, ep - sp - 1), env, (UInt32)env.Capacity);
                        }
                        if (reg > 0)
                        {
                            path = path.Substring(0, sp) + env.ToString() + path.Substring(ep + 1);
                        }
                        else
                        {
                            sp = ep + 1;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// ディレクトリ（フォルダ）・ファイルのハンドラ。
    /// </summary>
    class DirHandler
    {
        [DllImport("kernel32", SetLastError = true)]
        static extern int DosDateTimeToFileTime(UInt16 dateValue, UInt16 timeValue, out UFILETIME fileTime);

        [DllImport("kernel32", SetLastError = true)]
        static extern int FileTimeToDosDateTime(ref UInt64 fileTimeInfo, out UInt16 dateValue, out UInt16 TimeValue);

        [DllImport("kernel32.dll")]//ローカルファイル→UTC
        static extern bool LocalFileTimeToFileTime([In] ref UFILETIME lpLocalFileTime,
        out UFILETIME lpFileTime);

        //ファイル比較（足切りは一緒じゃないと弾かれちゃう。１秒足切りかな）
        public static int compareFileDate(string p, string q)
        {
            // Returns 0 when the two write times are less than 2 seconds apart, 1 when p is newer
            // and -1 when q is newer. For example, 10:00:05 against 10:00:03.5 differs by 1.5 s
            // and counts as equal.
            DateTime d = System.IO.File.GetLastWriteTime(p);
            DateTime t = System.IO.File.GetLastWriteTime(q);
            double r = (d - t).TotalSeconds;
            if (Math.Abs(r) < 2)
                return 0;
            else if (d > t)
                return 1;
            return -1;
        }

        public static void checkWritable(string s)
        {
            // Setting Normal to clear ReadOnly also drops every other attribute, such as Hidden.
            FileAttributes att = File.GetAttributes(s);
            if ((att & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                // 属性を通常（その他属性消す）にして書き込み可能にする。
                File.SetAttributes(s, FileAttributes.Normal);
            }
        }

        /// <summary>
        /// A path ending in a backslash is created as a directory. Otherwise the last segment is
        /// taken as a file name and only its parent is created, so C:\a\b.txt creates C:\a.
        /// </summary>
        public static void createDirectory(string p)
        {
            int x = p.Length;
            if (p[x - 1] == '\\')
                Directory.CreateDirectory(p);
            else
                Directory.CreateDirectory(p.Substring(0, p.LastIndexOfAny(new[] { '\\', Path.DirectorySeparatorChar })));
        }

        /// <summary>
        /// Joins two non-empty path parts with one backslash between them. C:\a with b, and C:\a\
        /// with \b, both give C:\a\b.
        /// </summary>
        public static string fstrcat(string p, string q)
        {
            int x = p.Length;
            int q2 = q.Length;
            if (p[x - 1] == '\\')
            {
                if (q[0] == '\\')
                {
                    return (p + q.Substring(1, q2-1));
                }
                else
                {
                    return (p + q);
                }
            }
            else {
                if (q[0] == '\\')
                {
                    return (p + q);
                }
                else {
                    return (p + @"\" + q);
                }
            }
        }


        //FAT16等のタイムフォーマットから C#のDateTimeに変換
        public static DateTime ConvertDosDateTime(UInt32 timeStamp)
        {
            // The low 16 bits carry the DOS time and the high 16 bits the DOS date, so 0x12345678
            // yields date 0x1234 and time 0x5678.
            UInt16 time = (UInt16)(0xFFFF & timeStamp);
            UInt16 date = (UInt16)(timeStamp >> 16);

            //Just Windows API
            UFILETIME localFileTime;
            UFILETIME fileTime;
            // The DOS value is local time. It becomes a local FILETIME, then a UTC one, and
            // FromFileTime turns the UTC ticks back into a local DateTime.
            DosDateTimeToFileTime(date, time, out localFileTime);
            LocalFileTimeToFileTime(ref localFileTime, out fileTime);

            //.NET Framework
            long ticks = ((long)fileTime.dwHighDateTime << 32) + fileTime.dwLowDateTime;
            return (System.DateTime.FromFileTime(ticks));
        }

        public static void DeleteDirectory(string stDirPath)
        {
            DeleteDirectory(new DirectoryInfo(stDirPath));
        }

        /// <summary>
        /// Clears ReadOnly on this directory's files, then recurses so that each subdirectory is
        /// emptied and deleted first, and only then deletes this directory.
        /// </summary>
        public static void DeleteDirectory(DirectoryInfo hDirectoryInfo)
        {
            //対象ディレクトリ以下のすべてのファイル、ディレクトリの属性を削除
            foreach (FileInfo hFileInfo in hDirectoryInfo.GetFiles())
                if ((hFileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    hFileInfo.Attributes = FileAttributes.Normal;

            // 再帰を使って、サブディレクトリを検索
            foreach (DirectoryInfo hDirectory in hDirectoryInfo.GetDirectories())
                DeleteDirectory(hDirectory);

            // ディレクトリ自体の属性を削除
            // これを消すと、削除しようとしてるものが Readonly だよ(怒) と怒られて止まる。
            if ((hDirectoryInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                // Setting only Directory clears ReadOnly together with any other attribute the
                // directory had.
                hDirectoryInfo.Attributes = System.IO.FileAttributes.Directory;
            }

            // 指定したディレクトリを、サブディレクトリやファイルも含めて削除
            hDirectoryInfo.Delete(true);
        }
    }
}
