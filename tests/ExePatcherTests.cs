/*
 * Tests ExePatcher from end to end by writing a small byte file plus a settings file into a
 * temporary folder and reading back the patched copy. Source bytes are built by Pointers as 32-bit
 * little-endian values at chosen offsets, so each pointer equals VirtualOffset plus a text
 * address. The facts check the text layout, pointer redirection, encodings, the star prefix,
 * reporting of unmatched addresses and the messages thrown for bad settings.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace exetextpatcher.Tests
{
    public class ExePatcherTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test gets its own empty folder.
        /// </summary>
        string folder = Directory.CreateTempSubdirectory("exetextpatcher").FullName;

        string SrcPath { get { return Path.Combine(folder, "src.exe"); } }

        // Writes the byte file and a settings file that names it, then patches as Program.Main does.
        byte[] Patch(byte[] src, string config)
        {
            File.WriteAllBytes(SrcPath, src);
            string configpath = Path.Combine(folder, "exepatchconfig.txt");
            string destpath = Path.Combine(folder, "dest.exe");
            File.WriteAllText(configpath, "[Config]\nSrcEXE=" + SrcPath + "\nDestEXE=" + destpath + "\n" + config);
            // The constructor does the whole job: it reads the settings, patches and writes
            // DestEXE.
            new ExePatcher(configpath);
            return File.ReadAllBytes(destpath);
        }

        /// <summary>
        /// Takes offset/value pairs, e.g. (48, 0, 0x400004) gives 48 zero bytes with 04 00 40 00 at
        /// offset 0, using the machine's byte order.
        /// </summary>
        static byte[] Pointers(int length, params int[] offsetsandvalues)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < offsetsandvalues.Length; i += 2)
            {
                BitConverter.GetBytes(offsetsandvalues[i + 1]).CopyTo(bytes, offsetsandvalues[i]);
            }
            return bytes;
        }

        /// <summary>
        /// A pointer to text address 0x4 reads 0x400004 in the source and must become 0x800000 plus
        /// its new address.
        /// </summary>
        const string Offsets = "VirtualOffset=0x400000\nOutputVirtual=0x800000\n";

        [Fact]
        public void PatchWritesTextsBackToBackAndRedirectsPointers()
        {
            // The second pointer sits in the file's last four bytes.
            byte[] src = Pointers(48, 0, 0x400004, 44, 0x400008);
            // The escaped \n must become a real newline and the comment line must be skipped;
            // "One\0" fills 0x10 to 0x13, so the second text lands at 0x14.
            byte[] dest = Patch(src, "WriteTextAt=0x10\n" + Offsets + "[Patch]\n// a comment\n0x4:One\n0x8:A\\nB\n");

            byte[] expected = Pointers(48, 0, 0x800010, 44, 0x800014);
            Encoding.UTF8.GetBytes("One\0A\nB\0").CopyTo(expected, 0x10);
            Assert.Equal(expected, dest);
            // The source file itself must stay unchanged.
            Assert.Equal(src, File.ReadAllBytes(SrcPath));
        }

        [Fact]
        public void EncodingFlagsChooseUtf16OrShiftJis()
        {
            // The second text starts right after the first one's terminator.
            byte[] src = Pointers(32, 0, 0x400004, 4, 0x400008);
            // WriteTextAt without a prefix is still read as hex, since the output starts at 0x10;
            // UTF-16 uses a two-byte terminator.
            byte[] unicode = Patch(src, "WriteTextAt=10\nUseUnicode=true\n" + Offsets + "[Patch]\n0x4:Hi\n0x8:A\n");
            Assert.Equal(new byte[] { 0x48, 0, 0x69, 0, 0, 0, 0x41, 0, 0, 0 }, unicode[0x10..0x1A]);

            // Shift-JIS encodes each of the two characters in two bytes and ends with a single
            // zero byte.
            byte[] sjis = Patch(src, "WriteTextAt=0x10\nUseSJIS=true\n" + Offsets + "[Patch]\n0x4:日本\n0x8:A\n");
            Assert.Equal(new byte[] { 0x93, 0xFA, 0x96, 0x7B, 0, 0x41, 0 }, sjis[0x10..0x17]);
        }

        [Fact]
        public void StarLineRewritesEveryOccurrenceAndPlainLineOnlyTheFirst()
        {
            byte[] src = Pointers(40, 0, 0x400004, 8, 0x400004, 12, 0x400008, 16, 0x400008);
            byte[] dest = Patch(src, "WriteTextAt=0x20\n" + Offsets + "[Patch]\n*0x4:X\n0x8:Y\n");

            // The starred address rewrites both pointers at 0 and 8; the plain one rewrites only
            // offset 12 and leaves offset 16 at 0x400008.
            byte[] expected = Pointers(40, 0, 0x800020, 8, 0x800020, 12, 0x800022, 16, 0x400008);
            Encoding.UTF8.GetBytes("X\0Y\0").CopyTo(expected, 0x20);
            Assert.Equal(expected, dest);
        }

        [Fact]
        public void MissingPointerIsReportedAndTheRestIsWritten()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured to read the report and restored in finally, even if
            // patching throws.
            Console.SetOut(output);
            byte[] dest;
            try
            {
                dest = Patch(Pointers(32, 0, 0x400004), "WriteTextAt=0x10\n" + Offsets + "[Patch]\n0x4:X\n0xC:Z\n");
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal("Did not find pointers for the following addresses: 0xC", output.ToString().Trim());
            // No pointer names 0xC, yet Z is still written at 0x12 after X.
            byte[] expected = Pointers(32, 0, 0x800010);
            Encoding.UTF8.GetBytes("X\0Z\0").CopyTo(expected, 0x10);
            Assert.Equal(expected, dest);
        }

        [Fact]
        public void FaultySettingsAreRefusedWithTheirMessage()
        {
            Exception missing = Assert.ThrowsAny<Exception>(() => new ExePatcher(Path.Combine(folder, "none.txt")));
            Assert.Equal("Could not find configuration file " + Path.Combine(folder, "none.txt"), missing.Message);

            string valid = "WriteTextAt=0x10\n" + Offsets;
            string[,] cases =
            {
                { "[Other]\n", "Could not interpret section [Other]" },
                { "WriteTextAt\n", "Lines in the [Config] section must be an assignment!" },
                { "WriteTextAt=\n", "Lines in the [Config] section must have a valid assignemnt!" },
                { Offsets + "[Patch]\n", "Could not process: required config value 'WriteTextAt' missing." },
                { "WriteTextAt=0xZZ\n" + Offsets + "[Patch]\n", "Could not convert WriteTextAt value to proper address." },
                { valid + "[Patch]\n4:X\n", "Lines in the patch section must specify a hex offset in the format of \"0x00000000:text to update\"." },
                { valid + "[Patch]\n0x4 X\n", "Lines in the patch section must specify a hex offset in the format of \"0x00000000:text to update\"." },
                { valid + "[Patch]\n0x4:X\n*0x4:Y\n", "Cannot re-add address 0x4, it has already been assigned." },
                { valid + "SrcEXE=none.exe\n[Patch]\n", "SrcEXE file none.exe could not be found." },
            };
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                Exception error = Assert.ThrowsAny<Exception>(() => Patch(new byte[32], cases[i, 0]));
                Assert.Equal(cases[i, 1], error.Message);
            }
        }
    }
}
