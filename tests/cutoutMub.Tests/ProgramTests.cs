/*
 * Each test runs the cutoutMub program as a separate dotnet process in a fresh temporary folder,
 * feeds it a list of synthetic mub files, and checks its standard output and the generated
 * mucom88mdz_se00.s, mucom88mdz_se.h and mucom88mdz_se.c files. Mub builds minimal mub binaries
 * whose only non-empty tracks are D, E and F. WriteSongs places two such songs and a list file in
 * the folder. Run starts the program with that folder as its working directory, and Read loads the
 * outputs back. The folder is created per test instance and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;
namespace cutoutMub.Tests
{
    public class ProgramTests : IDisposable
    {
        // テストごとの作業フォルダ (出力ファイルはカレントに書かれる)
        readonly string dir = Directory.CreateTempSubdirectory("cutoutMub").FullName;

        public void Dispose()
        {
            // The recursive flag also removes subfolders such as se and every generated file.
            Directory.Delete(dir, true);
        }

        /* mubファイルを作る A〜Kの11トラック、D,E,F以外は空(0x00の1バイト) */
        static byte[] Mub(byte[] d, byte[] e, byte[] f)
        {
            byte[] empty = { 0x00 };
            // Indexes 3, 4 and 5 are D, E and F; a null argument leaves that track as the single
            // 0x00 byte.
            byte[][] tracks = { empty, empty, empty, d ?? empty, e ?? empty, f ?? empty, empty, empty, empty, empty, empty };
            List<byte> bin = new List<byte>(Encoding.ASCII.GetBytes("MUB8"));
            // Zero-pads the header to 0x50 bytes after the 4-byte signature.
            bin.AddRange(new byte[0x50 - 4]);
            bin[4] = 0x50;                      // (04) dataoffset
            // Five bytes follow dataoffset, so the timer byte lands at 0x55.
            bin.AddRange(new byte[5]);
            bin.Add(0);                         // タイマー

            // Offsets count from the timer byte: 1 plus 11 four-byte entries gives 45 for track A.
            // With A, B and C one byte each, song1's D starts at 48 and its F at 48+10+1=59.
            int offs = 1 + tracks.Length * 4;   // dataoffset+5からのオフセット
            foreach (byte[] track in tracks)
            {
                // Stores a 16-bit little-endian offset in a 4-byte entry whose upper two bytes are
                // zero.
                bin.AddRange(new byte[] { (byte)offs, (byte)(offs >> 8), 0, 0 });
                offs += track.Length;
            }
            foreach (byte[] track in tracks)
            {
                bin.AddRange(track);
            }
            return bin.ToArray();
        }

        /* ユーザーと同じく dotnet cutoutMub.dll で起動して標準出力を返す */
        string Run(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // AppContext.BaseDirectory is the test output folder, where cutoutMub.dll sits next to
            // the test assembly.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "cutoutMub.dll"));
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            using Process p = Process.Start(psi);
            // Reads all output before WaitForExit, so a full pipe cannot stall the child process.
            string stdout = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return stdout;
        }

        string Read(string fname)
        {
            return File.ReadAllText(Path.Combine(dir, fname));
        }

        /* 曲1はD(10バイト)とF(奇数3バイト)、曲2はEのみ */
        void WriteSongs()
        {
            // The # line is not echoed on stdout, which shows comment lines are skipped.
            File.WriteAllText(Path.Combine(dir, "list.txt"), "# SE list\nsong1.mub\nsong2.mub\n");
            // D has 10 bytes, which makes five words; F has an odd 3 bytes to exercise padding.
            File.WriteAllBytes(Path.Combine(dir, "song1.mub"), Mub(new byte[] { 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1a }, null, new byte[] { 0x21, 0x22, 0x23 }));
            File.WriteAllBytes(Path.Combine(dir, "song2.mub"), Mub(null, new byte[] { 0x31, 0x32 }, null));
        }

        [Fact]
        public void CutsSeFromSongs()
        {
            WriteSongs();

            Assert.Equal("song1.mub\nsong2.mub\n", Run("list.txt"));

            // Each word is two bytes, high byte first, with up to four words per line: D's 10
            // bytes give a line of 4 and a line of 1, and F's last byte is padded to 0x2300. Table
            // order is song order, then track order D, E, F, with empty tracks skipped.
            Assert.EndsWith(
                "Mucom88mdzSeTbl:\n" +
                "\tdc.w\tsong1_D-Mucom88mdzSeTbl\n" +
                "\tdc.w\tsong1_F-Mucom88mdzSeTbl\n" +
                "\tdc.w\tsong2_E-Mucom88mdzSeTbl\n\n" +
                "song1_D:\n" +
                "\tdc.w\t0x1112,0x1314,0x1516,0x1718\n" +
                "\tdc.w\t0x191a\n" +
                "song1_F:\n" +
                "\tdc.w\t0x2122,0x2300\n" +
                "song2_E:\n" +
                "\tdc.w\t0x3132\n", Read("mucom88mdz_se00.s"));

            string h = Read("mucom88mdz_se.h");
            Assert.Contains("enum{\n\tMUB_SEID_song1_D,\n\tMUB_SEID_song1_F,\n\tMUB_SEID_song2_E,\n\tMUB_SEID_NUM\n};\n", h);
            // SE_NUM counts non-empty tracks (3) and SE_SET_NUM counts songs (2).
            Assert.Contains("#define MUB_SE_NUM\t(3)\n#define MUB_SE_SET_NUM\t(2)\n", h);

            string c = Read("mucom88mdz_se.c");
            Assert.Contains("Mucom88mdz_SeIdTbl[MUB_SE_NUM] = {\n\tMUB_SEID_song1_D,\n\tMUB_SEID_song1_F,\n\tMUB_SEID_song2_E,\n};\n", c);
            // Each set row has D, E and F slots, and an empty track gives MUB_SEID_NONE.
            Assert.EndsWith("Mucom88mdz_SeSetTbl[MUB_SE_SET_NUM] = {\n" +
                "\t{{ MUB_SEID_song1_D, MUB_SEID_NONE, MUB_SEID_song1_F }},\n" +
                "\t{{ MUB_SEID_NONE, MUB_SEID_song2_E, MUB_SEID_NONE }},\n};", c);
        }

        /* ラベルは拡張子を除いたパス名、フォルダとドットは _ にする */
        [Fact]
        public void LabelsFromPathNames()
        {
            Directory.CreateDirectory(Path.Combine(dir, "se"));
            File.WriteAllText(Path.Combine(dir, "list.txt"), "./song.v1.mub\nse/song.v2.mub\n");
            File.WriteAllBytes(Path.Combine(dir, "song.v1.mub"), Mub(new byte[] { 0x11, 0x12 }, null, null));
            File.WriteAllBytes(Path.Combine(dir, "se", "song.v2.mub"), Mub(new byte[] { 0x11, 0x12 }, null, null));

            Run("list.txt");

            // The ./ prefix is dropped, se/ becomes se_, and the inner dot becomes _.
            Assert.Contains("enum{\n\tMUB_SEID_song_v1_D,\n\tMUB_SEID_se_song_v2_D,\n\tMUB_SEID_NUM\n", Read("mucom88mdz_se.h"));
        }

        [Fact]
        public void MergesTextSe()
        {
            WriteSongs();
            File.WriteAllText(Path.Combine(dir, "se.txt"), "# text SE\nse_beep:\n\tdc.w\t0x1234\n");

            Run("list.txt", "se.txt");

            string s = Read("mucom88mdz_se00.s");
            Assert.Contains("\tdc.w\tsong2_E-Mucom88mdzSeTbl\n\tdc.w\tse_beep-Mucom88mdzSeTbl\n\n", s);
            Assert.EndsWith("song2_E:\n\tdc.w\t0x3132\nse_beep:\n\tdc.w\t0x1234\n", s);

            string h = Read("mucom88mdz_se.h");
            Assert.Contains("\tMUB_SEID_song2_E,\n\tMUB_SEID_se_beep,\n\tMUB_SEID_NUM\n", h);
            // The text SE adds one SE and one more set, filling that set's D slot.
            Assert.Contains("#define MUB_SE_NUM\t(4)\n#define MUB_SE_SET_NUM\t(3)\n", h);

            string c = Read("mucom88mdz_se.c");
            Assert.Contains("\tMUB_SEID_song2_E,\n\tMUB_SEID_se_beep,\n};\n", c);
            Assert.EndsWith("\t{{ MUB_SEID_se_beep, MUB_SEID_NONE, MUB_SEID_NONE }},\n};", c);
        }

        [Theory]
        [InlineData(null, "mub listファイルが存在しません")]
        [InlineData("song.txt", "Not mub File song.txt")]
        [InlineData("missing.mub", "ファイルが存在しません")]
        [InlineData("silent.mub", "DCSGチャンネルが使われていません")]
        public void BadInputWritesNothing(string entry, string message)
        {
            // A null entry leaves list.txt absent, which is the missing-list case.
            if (entry != null)
            {
                File.WriteAllText(Path.Combine(dir, "list.txt"), entry + "\n");
            }
            // Written in every case but listed only by the last one, with all three tracks empty.
            File.WriteAllBytes(Path.Combine(dir, "silent.mub"), Mub(null, null, null));

            Assert.EndsWith(message + "\n", Run("list.txt"));
            // On a failed input, no file with the mucom88mdz_se prefix may exist.
            Assert.Empty(Directory.GetFiles(dir, "mucom88mdz_se*"));
        }
    }
}
