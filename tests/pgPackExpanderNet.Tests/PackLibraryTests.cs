/*
 * Exercises the pack library directly, without the form. One test writes a pack and reads it back
 * with its duplicates. Others hand-build version-1 packs in memory, to check their date decoding
 * and the refusal of names that climb out of the destination. The last runs a plain folder through
 * the same OnExecute loop the expander uses.
 */
using System;
using System.IO;
using System.Text;
using Oblabex.Func;
using Xunit;

namespace pgPackExpanderNet.Tests
{
    /// <summary>
    /// The rules of src/Oblabex/Func that the expansion rests on.
    /// </summary>
    public class PackLibraryTests : IDisposable
    {
        readonly string work = Path.Combine(Path.GetTempPath(), "pgPackTests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }

        [Fact]
        public void Identical_files_are_packed_once_and_all_read_back_whole()
        {
            string folder = Path.Combine(work, "dup");
            // 5000 characters, so the size check at the end can tell one stored copy from two.
            string text = new string('x', 4999) + "y";
            ExpandTests.WriteFile(Path.Combine(folder, "a.txt"), text);
            ExpandTests.WriteFile(Path.Combine(folder, "sub", "b.txt"), text);
            // Same size and date, the same bytes in another order: not a duplicate.
            ExpandTests.WriteFile(Path.Combine(folder, "c.txt"), "y" + new string('x', 4999));
            string pak = AFilePackWriter.calcPackFileName(folder);
            // The pack path is filled with 20000 zero bytes beforehand, so the size check fails if
            // the writer keeps old content past what it writes.
            File.WriteAllBytes(pak, new byte[4 * text.Length]);
            ExpandTests.Pack(folder, pak);

            // Three stored 5000-byte copies would already reach 15000 bytes, and the old 20000
            // would be more, so passing needs a shorter file than either.
            Assert.True(new FileInfo(pak).Length < 3 * text.Length);
            AFilePackReader reader = new AFilePackReader(pak);
            Assert.Equal(3, reader.Count());
            for (int i = 0; i < 3; i++)
            {
                string copy = Path.Combine(work, "copy" + i);
                reader.copy(i, copy);
                // getFile gives a path that exists on disk, so each copy is compared with the file
                // it came from, including the two names that share one stored body.
                Assert.Equal(File.ReadAllText(reader.getFile(i)), File.ReadAllText(copy));
            }
            reader.Close();
        }

        [Fact]
        public void A_pack_that_cannot_be_opened_throws_at_once()
        {
            // The missing folder makes the constructor throw, before any file is added.
            Assert.Throws<DirectoryNotFoundException>(() => new AFilePackWriter(Path.Combine(work, "none", "x.pak"), work));
        }

        /// <summary>A version-1 pack: 20-byte headers with DOS dates, one entry per name.</summary>
        static MemoryStream Version1Pack(uint dosDate, params string[] names)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            Action<uint, uint, string> header = (size, date, name) =>
            {
                byte[] n = Encoding.Unicode.GetBytes(name);
                w.Write(20u); w.Write(0u); w.Write(size); w.Write(date); w.Write((uint)n.Length); w.Write(n);
            };
            header(0, 913, "");
            foreach (string name in names)
            {
                header(3, dosDate, name);
                w.Write(new byte[] { 1, 2, 3 });
            }
            header(0, 0, "");
            // Rewound so the reader starts at the first record.
            ms.Position = 0;
            return ms;
        }

        [Fact]
        public void A_version1_pack_reads_back_with_its_DOS_date()
        {
            // 2019-07-10 12:34:56: date (year-1980, month, day) in the high word, time in the low.
            uint dos = (uint)(((2019 - 1980) << 9 | 7 << 5 | 10) << 16 | (12 << 11 | 34 << 5 | 56 / 2));
            AFilePackReader reader = new AFilePackReader(Version1Pack(dos, "/v1.bin"), Path.Combine(work, "v1"));
            Assert.Equal(1, reader.Count());
            // The copy goes straight into the scratch folder, which nothing earlier in this test
            // has created.
            Directory.CreateDirectory(work);
            string copy = Path.Combine(work, "v1.bin");
            reader.copy(0, copy);

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(copy));
            Assert.Equal(new DateTime(2019, 7, 10, 12, 34, 56), File.GetLastWriteTime(copy));
        }

        [Fact]
        public void An_entry_whose_name_leads_out_of_the_folder_is_refused()
        {
            // "/../out.bin" resolves one level above the v1 folder; the constructor accepts it,
            // and the refusal comes only when getFile is asked for that entry.
            AFilePackReader reader = new AFilePackReader(Version1Pack(0, "/in.bin", "/../out.bin"), Path.Combine(work, "v1"));
            Assert.EndsWith("in.bin", reader.getFile(0));
            Assert.Throws<InvalidDataException>(() => reader.getFile(1));
        }

        [Fact]
        public void A_plain_folder_goes_through_OnExecute_compare_and_copy()
        {
            string folder = ExpandTests.MakeFolder(work);
            string des = Path.Combine(work, "out");
            // Len is the folder path's length plus one separator: for a 15-character folder path
            // it is 16, so the rest of each file path is expected to land under des, which ends in
            // a separator.
            MyBackgroundWorkerArgs args = new MyBackgroundWorkerArgs { Des = des + Path.DirectorySeparatorChar, Len = folder.Length + 1 };
            // AFileReader serves a plain folder through the same AFileIO calls, and it is reused
            // for the rerun without being reopened.
            AFileReader reader = new AFileReader(folder);
            ExpandTests.Expand(args, reader);
            ExpandTests.AssertExpanded(des);
            ExpandTests.AssertRerunRewritesNothing(des, () => ExpandTests.Expand(args, reader));
        }
    }
}
