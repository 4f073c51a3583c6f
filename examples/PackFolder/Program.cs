/*
 * Takes one folder path from the command line and packs every file under it, with
 * ATextDirWriter.file_writer feeding AFilePackWriter. It closes the pack, then reopens it with
 * AFilePackReader and prints the path of each entry.
 */
using System;
using System.IO;
using Oblabex.Func;

namespace PackFolder
{
    /// <summary>
    /// Packs the folder named on the command line into "folder.pak" beside it, then lists the
    /// pack's entries.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PackFolder.exe <folder>");
                return 1;
            }
            // Trailing separators are cut, so "C:\data\" and "C:\data" give the same pack name.
            string folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string pak = AFilePackWriter.calcPackFileName(folder);

            AFilePackWriter writer = new AFilePackWriter(pak, folder);
            int count = ATextDirWriter.file_writer(folder, "*", writer);
            // The writer is closed before a reader opens the same file.
            writer.Close();
            Console.WriteLine("{0}: {1} files", pak, count);

            AFilePackReader reader = new AFilePackReader(pak);
            for (int i = 0; i < reader.Count(); i++)
            {
                Console.WriteLine(reader.getFile(i));
            }
            reader.Close();
            return 0;
        }
    }
}
