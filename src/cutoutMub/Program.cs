/*
 * Builds sound-effect tables from a list of MUB files plus an optional text file, writing one
 * assembler source and a C header/source pair. Main runs the steps in a fixed order: ParseListFile
 * fills mubfiles, cutoutMubSE parses each MUB and copies its three SSG tracks, importTextSe
 * appends the text entries, and OutSeAsm writes everything out. The steps share the static lists:
 * AsmLabel holds label names, AsmDat holds assembler text fragments, and ChannelNum/ChannelBit
 * hold one entry per MUB file or text label. Every MUB is handled before any text entry, so labels
 * and channel bits line up when the set table is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
namespace cutoutMub
{
    class Program
    {
        /// <summary>
        /// MUB paths in list-file order; its count also feeds MUB_SE_SET_NUM, one set per file.
        /// </summary>
        public static List<string> mubfiles = new List<string>();

       // SEラベル リスト
        public static List<string> AsmLabel = new List<string>();
       // SEアセンブラリスト
        public static List<string> AsmDat = new List<string>();

        // SEチャンネル数リスト
        public static List<int> ChannelNum = new List<int>();
        // SEチャンネルビットリスト
        public static List<int> ChannelBit = new List<int>();
        /// <summary>
        /// Stays null when only one argument is given; File.Exists(null) returns false, so the text
        /// import is then skipped.
        /// </summary>
        public static string text_se_file;
        /// <summary>
        /// Counts only the labelled lines of the text file; added to the MUB count to size the set
        /// table.
        /// </summary>
        public static int Text_se_num;
        public static int MUCOM_FMVOICE_MAX = 32; /*mucom88の個数は255だがこっちはとりあえず32*/

        /// <summary>
        /// Order of the 11 four-byte channel entries in a MUB's channel table; CHNUM is the entry
        /// count, and the SSG_D..SSG_F values index the three tracks that get cut out.
        /// </summary>
        private enum CHDEF
        {
            FM_A = 0, FM_B, FM_C, SSG_D, SSG_E, SSG_F, RYTHM_G, FM_H, FM_I, FM_J, PCM_K, CHNUM
        }

        /// <summary>
        /// Layout of the MUB header, read field by field in this order by cutoutMubSE; the
        /// bracketed hex values are byte offsets, and the FM voice bytes run 0x30..0x4F.
        /// </summary>
        public class MUBHED
        {
            public byte[] magic = new byte[4];           // (00) 'MuB'+0x00
            public int dataoffset;           // (04) 
            public int datasize;             // (08) 
            public int tagdata;              // (0C) 
            public int tagsize;              // (10) 
            public int pcmdata;              // (14) 
            public int pcmsize;              // (18) 

            public Int16 jumpcount;          // (1C) システムでは使用しません
            public Int16 jumpline;           // (1E) システムでは使用しません

            /* 拡張ヘッダ */
            public Int16 ext_flags;          // (20) bit0:PCM(ADPCM対応版) bit1:VOICE bit2:デバッグ情報
            public char ext_system;         // (22) MuSysTem固有部
            public char ext_target;         // (23) ドライバ転送先
            public Int16 ext_channel_num;    // (24) 
            public Int16 ext_fmvoice_num;    // (26) 
            public int ext_player;           // (28) プレイヤー音程補正値
            public int pad1;                 // (2C) 
            public byte[] ext_fmvoice = new byte[MUCOM_FMVOICE_MAX];// (30)〜FM音色データ
        }

        /// <summary>
        /// args[0] is the list file and args[1] the optional text file; with no arguments nothing
        /// is done.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Count() < 1) // 引数少なすぎ
            {
                return;
            }

            ParseListFile(args);// mubリストファイルのチェック、パース

            if (args.Count() == 2)   // かつデータファイルもある時
            {
                text_se_file = args[1];
            }



            // Must run before importTextSe so the MUB labels come first in AsmLabel and line up
            // with the first ChannelBit entries.
            cutoutMubSE(mubfiles);

            if (File.Exists(text_se_file))
            {
                importTextSe(text_se_file);
            }

            OutSeAsm();
        }
        /// <summary>
        /// Reads the UTF-8 text file line by line; a line with ':' starts a new one-channel entry
        /// and any other line is copied verbatim into that entry's body.
        /// </summary>
        public static void importTextSe(string filename)
        {
            StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("utf-8"));
           Text_se_num = 0;
            while (sr.Peek() != -1)
            {
                string line = sr.ReadLine();

                int idx = line.IndexOf("#");
                /*コメントチェック*/
                if (!(idx == -1 || idx != 0))
                {
                    // Only a '#' in the first column skips the line; a '#' later in the line keeps
                    // it.
                    continue;
                }

                /*ラベルがついてあるかどうかで既存リストに格納するかどうかを判定する*/
                if (line.IndexOf(":") != -1)
                {
                    /* :で区切り先頭部分がラベル*/
                    string label = line.Substring(0, line.IndexOf(':'));
                    // Only the text before the first ':' is kept; anything after the colon on that
                    // line is dropped.
                    AsmLabel.Add(label);
                    AsmDat.Add(label + ":\n");

                    Text_se_num++;
                    // Each text entry counts as one channel with bit 0 set, so its set row gets
                    // this label in the first slot and MUB_SEID_NONE in the other two.
                    ChannelNum.Add(1);  /*SE16を想定？*/
                    ChannelBit.Add(1);

                }
                else
                {
                    // Lines that come before the first label are still appended, so they land
                    // right after the last MUB track.
                    AsmDat.Add(line + "\n");
                }
            }
            sr.Dispose();
        }
        /// <summary>
        /// Writes three fixed-name files in the working directory, each overwritten without a BOM;
        /// all three list labels in the same AsmLabel order, so enum values match positions in the
        /// offset table.
        /// </summary>
        public static void OutSeAsm()
        {

            string fname;
            UTF8Encoding enc = new UTF8Encoding(false);   //bomなしutf-8

            /* ファイル名は固定 */
            fname = string.Format("mucom88mdz_se00.s");
            // Emits the table label, one dc.w offset per label measured from Mucom88mdzSeTbl, then
            // all data fragments.
            StreamWriter sw = new StreamWriter(fname, false, enc);  // 上書き

            /* プリント */
            sw.Write("* このファイルはbintosSeで自動生成しています" + "\n");
            sw.Write(".text" + "\n\n");
            sw.Write("\t.align  32768\n\n");
            sw.Write("\t.global  Mucom88mdzSeTbl\n\n");
            sw.Write("Mucom88mdzSeTbl:\n");

            // (1)ラベルテーブルへのポインタを出力
            for (int i = 0; i < AsmLabel.Count; i++)
            {
                sw.Write("\tdc.w\t" + AsmLabel[i] + "-Mucom88mdzSeTbl\n");
            }
            sw.Write("\n");

            // (2)ラベルテーブル本体を出力
            for (int i = 0; i < AsmDat.Count; i++)
            {
                // AsmDat holds partial fragments ("dc.w", "0x", hex digits, commas), so writing
                // them back to back rebuilds whole lines.
                sw.Write(AsmDat[i]);
            }

            // (3)SE ID Enum
            sw.Dispose();
            fname = string.Format("mucom88mdz_se.h");
            sw = new StreamWriter(fname, false, enc);  // 上書き

            /* プリント */
            sw.Write("//--------------------------------------" + "\n");
            sw.Write("// このファイルはbintosSeで自動生成しています" + "\n");
            sw.Write("//--------------------------------------" + "\n");
            sw.Write("#ifndef _MUCOM88MDZ_SE_H_" + "\n");
            sw.Write("#define _MUCOM88MDZ_SE_H_" + "\n");
            sw.Write("#include <genesis.h>" + "\n");
            sw.Write("#include \"mucom88mdz.h\"" + "\n");
            sw.Write("enum{" + "\n");
            for (int i = 0; i < AsmLabel.Count; i++)
            {
                // The enum value of each label equals its index in the offset table; MUB_SEID_NUM
                // ends up equal to the label count.
                sw.Write("\tMUB_SEID_"+AsmLabel[i] + ",\n");
            }
            sw.Write("\tMUB_SEID_NUM" + "\n");
            sw.Write("};\n\n");

            // (4)SE SET Table
            sw.Write("//--------------------------------------" + "\n");
            sw.Write("\n//--------------------------------------" + "\n");

            sw.Write(string.Format("#define MUB_SE_NUM\t({0})\n", AsmLabel.Count));
            // Equals the number of ChannelBit entries, since each MUB file and each text label
            // adds exactly one.
            int se_set_num = Text_se_num + mubfiles.Count;
            sw.Write(string.Format("#define MUB_SE_SET_NUM\t({0})\n\n", se_set_num));


            sw.Write("//--------------------------------------" + "\n");
            sw.Write("extern const u16 Mucom88mdzSeTbl;\n");
            sw.Write("extern const u8 Mucom88mdz_SeIdTbl[MUB_SE_NUM];\n");
            sw.Write("extern const SE_REQ_TBL Mucom88mdz_SeSetTbl[MUB_SE_SET_NUM];\n");


            sw.Write("#endif /* _MUCOM88MDZ_SE_H_*/\n");

            sw.Dispose();

            fname = string.Format("mucom88mdz_se.c");
            sw = new StreamWriter(fname, false, enc);  // 上書き

            /* プリント */
            sw.Write("//--------------------------------------" + "\n");
            sw.Write("// このファイルはbintosSeで自動生成しています" + "\n");
            sw.Write("//--------------------------------------" + "\n");
            sw.Write("#include \"mucom88mdz.h\"" + "\n");
            sw.Write("#include \"mucom88mdz_se.h\"" + "\n");
            sw.Write("//--------------------------------------" + "\n");
            sw.Write("// SE ID Table \n");

            sw.Write("const u8 Mucom88mdz_SeIdTbl[MUB_SE_NUM] = {\n");

            for (int i = 0; i < AsmLabel.Count; i++)
            {
                sw.Write("\tMUB_SEID_" + AsmLabel[i] + ",\n");
            }
            sw.Write("};\n\n");
            sw.Write("//--------------------------------------" + "\n");

            sw.Write("// SE SET Table \n");

            sw.Write("const SE_REQ_TBL Mucom88mdz_SeSetTbl[MUB_SE_SET_NUM] = {\n");

            // Walks AsmLabel in step with the set bits; this works only because labels were
            // appended in the same order the bits are scanned (MUB tracks D, E, F per file, then
            // text labels).
            int se_id_cnt = 0;
            for (int i = 0; i < se_set_num; i++)
            {
                int num = ChannelNum[i];
                int bit = ChannelBit[i];
                // Each row is written as a double-braced three-slot initializer.
                sw.Write("\t{{ ");

                for (int ii = 0; ii < 3; ii++)
                {

                    // Bit ii picks the track: bit 0 is D, bit 1 is E, bit 2 is F. For example, bit
                    // 5 gives { file_D, MUB_SEID_NONE, file_F }.
                    if ((bit & 1<<ii) != 0)
                    {
                        sw.Write("MUB_SEID_" + AsmLabel[se_id_cnt]);
                        se_id_cnt++;
                    }
                    else
                    {
                        sw.Write("MUB_SEID_NONE");
                    }
                    if (ii<2)
                    {
                        sw.Write(", ");
                    }
                    else
                    {
                        sw.Write(" }},\n");
                    }


                }

            }

            sw.Write("};");
            sw.Dispose();
        }

        /// <summary>
        /// Reads the list file, skips lines whose first character is '#', and keeps every other
        /// line as a MUB path; if the file is missing, the program exits.
        /// </summary>
        public static void ParseListFile(string[] args)
        {
            string list_fname = args[0];

            /*listファイル */
            if (File.Exists(list_fname))
            {
                StreamReader sr = new StreamReader(list_fname, Encoding.GetEncoding("utf-8"));
                while (sr.Peek() != -1)
                {
                    string line = sr.ReadLine();

                    int idx = line.IndexOf("#");
                    /*コメントチェック*/
                    if (!(idx == -1 || idx != 0))
                    {
                        continue;
                    }
                    // Blank lines are kept as entries and then fail the ".mub" check in
                    // cutoutMubSE.
                    mubfiles.Add(line);
                }

                sr.Close();

                /*リスト チェック*/
                for (int i = 0; i < mubfiles.Count(); i++)
                {
                    Console.WriteLine(mubfiles[i]);
                }
            }
            else
            {
                Console.WriteLine("mub listファイルが存在しません");
                Environment.Exit(0);
            }
        }

        /* 複数mubファイルを取り扱って全ファイルにわたって唯一のラベルのラベルを出力するよう実装*/
        public static string label_base;
        /// <summary>
        /// For each listed file, reads the whole file, decodes the header, and passes the music
        /// block to AnalyzeMUBMusicAsm; label_base is set first because OutputMusicalScore reads
        /// it.
        /// </summary>
        public static void cutoutMubSE(List<string> mub_files)
        {
            for (int i = 0; i < mub_files.Count; i++)
            {

                FileStream fs = null;
                // ヘッダチェック mub以外弾く
                if (mub_files[i].IndexOf(".mub",StringComparison.OrdinalIgnoreCase) == -1)
                {
                    // The check matches ".mub" anywhere in the path, ignoring case, not only as
                    // the extension.
                    Console.WriteLine("Not mub File {0}",mub_files[i]);
                    Environment.Exit(0);
                }


                // Fileが無かったら例外出すので見つかったら落とさないように確認。
                if (File.Exists(mub_files[i]))
                {
                    int pointer = 0;
                    uint data;

                    fs = new FileStream(mub_files[i], FileMode.Open, FileAccess.Read);

                    /*ラベルとして使う　曲名は引数から生成して可能な限りユニークになるように*/
                    label_base = Path.GetRelativePath(".", Path.ChangeExtension(mub_files[i], null));
                    // Turns the relative path without its extension into a label; for example,
                    // "se/jump.mub" becomes "se_jump". Different paths can still map to the same
                    // label.
                    label_base = label_base.Replace('.', '_').Replace('/', '_').Replace('\\', '_');

                    int length = (int)fs.Length;
                    /* バイト配列の作成 */
                    byte[] bin = new byte[length];

                    /*サイズの取得と確保*/
                    fs.Read(bin, 0, length);


                    /****************************************************/
                    /* ヘッダ ***********************************************/
                    MUBHED mubheader = new MUBHED();

                    mubheader.magic[0] = (byte)GetIntFromByte(bin, pointer++, 1);
                    mubheader.magic[1] = (byte)GetIntFromByte(bin, pointer++, 1);
                    mubheader.magic[2] = (byte)GetIntFromByte(bin, pointer++, 1);
                    mubheader.magic[3] = (byte)GetIntFromByte(bin, pointer++, 1);

                    // The header fields are little-endian; each read advances pointer by its
                    // width, and the last voice byte ends at 0x4F.
                    mubheader.dataoffset = (int)GetIntFromByte(bin, pointer, 4); pointer += 4;
                    mubheader.datasize = (int)GetIntFromByte(bin, pointer, 4); pointer += 4;
                    mubheader.tagdata = (int)GetIntFromByte(bin, pointer, 4); pointer += 4;
                    mubheader.tagsize = (int)GetIntFromByte(bin, pointer, 4); pointer += 4;
                    mubheader.pcmdata = (int)GetIntFromByte(bin, pointer, 4); pointer += 4;
                    mubheader.pcmsize = (int)GetIntFromByte(bin, pointer, 4); pointer += 4;

                    mubheader.jumpcount = (Int16)GetIntFromByte(bin, pointer, 2); pointer += 2;
                    mubheader.jumpline = (Int16)GetIntFromByte(bin, pointer, 2); pointer += 2;


                    /****************************************************/
                    /* 拡張ヘッダ読み出し */
                    mubheader.ext_flags = (Int16)GetIntFromByte(bin, pointer, 2); pointer += 2;
                    mubheader.ext_system = (Char)GetIntFromByte(bin, pointer, 1); pointer += 1;
                    mubheader.ext_target = (Char)GetIntFromByte(bin, pointer, 1); pointer += 1;
                    mubheader.ext_channel_num = (Int16)GetIntFromByte(bin, pointer, 2); pointer += 2;
                    mubheader.ext_fmvoice_num = (Int16)GetIntFromByte(bin, pointer, 2); pointer += 2;

                    mubheader.ext_player = (int)GetIntFromByte(bin, pointer, 4); pointer += 4;
                    mubheader.pad1 = (int)GetIntFromByte(bin, pointer, 4); pointer += 4;

                    for (int j = 0; j < MUCOM_FMVOICE_MAX; j++) { mubheader.ext_fmvoice[j] = (byte)GetIntFromByte(bin, pointer++, 1); };

                    int offs_s = mubheader.dataoffset;

                    // The music block starts 5 bytes after dataoffset, past the 1-byte and 4-byte
                    // values read at offs_s and offs_s + 1.
                    int offs_music = mubheader.dataoffset + 5;

                    /*バージョン チェック*/
                    data = GetIntFromByte(bin, offs_s, 1);

                    data = GetIntFromByte(bin, offs_s + 1, 4);

                    data = GetIntFromByte(bin, offs_s + 5, 2);

                    /*音声データさいだし*/
                    AnalyzeMUBMusicAsm(bin, offs_music);

                    fs.Dispose();

                }
                else
                {
                    Console.WriteLine("ファイルが存在しません");
                    Environment.Exit(0);
                }
 
            }
        }

        /// <summary>
        /// Reads the 11-entry channel table that follows one leading byte, turns each offset into
        /// an absolute index, and cuts out the SSG D/E/F tracks.
        /// </summary>
        public static void AnalyzeMUBMusicAsm(byte[] buf, int buff_top)
        {
            string[] chstr = { "FM1", "FM2", "FM3", "SSG1", "SSG2", "SSG3", "RYTHM", "FM4", "FM5", "FM6", "PCM" };
            int[] ch_addr_table = new int[(int)CHDEF.CHNUM];

            int pointer = buff_top;
            int offs = 0;
            uint data;

            data = GetIntFromByte(buf, pointer + offs, 1); offs++;

            int ptr = pointer + offs;

            for (int i = 0; i < (int)CHDEF.CHNUM; i++)
            {
                // Each entry is a 2-byte little-endian offset followed by 2 more bytes; the offset
                // is relative to buff_top, not to the table.
                int addr_be = (int)GetIntFromByte(buf, ptr, 2);
                uint sex = GetIntFromByte(buf, ptr+2, 2);
                // For example, with buff_top 0x55 and an offset of 0x30, the track starts at 0x85
                // in the file buffer.
                int ch_addr = pointer + addr_be;

                ch_addr_table[i] = ch_addr;

                ptr += 4;

            }

            int se_ch_num = 0;
            int se_ch_bit = 0;

            /*トラックからのSE切り出し*/
            if ((ch_addr_table[(int)CHDEF.SSG_E] - ch_addr_table[(int)CHDEF.SSG_D]) > 1)
            {
                // A track's length is the gap to the next channel's start, so F ends where the
                // rhythm track begins. A gap of 0 or 1 bytes skips the track and leaves its bit
                // clear.
                OutputMusicalScore(buf, ch_addr_table[(int)CHDEF.SSG_D], ch_addr_table[(int)CHDEF.SSG_E],0);
                se_ch_num++;
                se_ch_bit |= 1;
            }


            if ((ch_addr_table[(int)CHDEF.SSG_F] - ch_addr_table[(int)CHDEF.SSG_E]) > 1)
            {
                OutputMusicalScore(buf, ch_addr_table[(int)CHDEF.SSG_E], ch_addr_table[(int)CHDEF.SSG_F],1);
                se_ch_num++;
                se_ch_bit |= 2;
            }

            if ((ch_addr_table[(int)CHDEF.RYTHM_G] - ch_addr_table[(int)CHDEF.SSG_F]) > 1)
            {
                OutputMusicalScore(buf, ch_addr_table[(int)CHDEF.SSG_F], ch_addr_table[(int)CHDEF.RYTHM_G],2);
                se_ch_num++;
                se_ch_bit |= 4;
            }

            // A file with none of D, E or F used stops the program, so every MUB adds at least one
            // label.
            if (se_ch_num == 0)
            {
                Console.WriteLine("DCSGチャンネルが使われていません");
                Environment.Exit(0);
            }

            // One entry per file: the count of tracks kept and a 3-bit mask of which ones.
            ChannelNum.Add(se_ch_num);
            ChannelBit.Add(se_ch_bit);

            return;



        }

        /// <summary>
        /// Adds label_base with a _D, _E or _F suffix to AsmLabel, then writes the bytes from
        /// start_idx up to end_idx as dc.w lines of up to four words.
        /// </summary>
        public static void OutputMusicalScore(byte[] buf, int start_idx, int end_idx, int channel)
        {
            switch(channel)
            {
                case 0:
                    AsmLabel.Add(label_base + "_D");
                    AsmDat.Add(label_base + "_D:\n");
                    break;
                case 1:
                    AsmLabel.Add(label_base + "_E");
                    AsmDat.Add(label_base + "_E:\n");
                    break;
                case 2:
                    AsmLabel.Add(label_base + "_F");
                    AsmDat.Add(label_base + "_F:\n");
                    break;
            }
         
            // end_idx is exclusive, so len is the byte count.
            int len = end_idx - start_idx;
            int pointer = start_idx;
            int step_size = 2;
            string dat_exp = "w";
            int dat_cnt = len;


            while ((pointer - start_idx) != len)
            {
                int line_size;
                // Full lines hold 8 bytes; the last partial line is rounded up to an even size.
                // For example, len 11 gives one 8-byte line, then 3 bytes rounded to 4.
                if((dat_cnt / 8 )!= 0)
                {
                    line_size = 8;
                }
                else
                {
                    line_size = dat_cnt % 8;
                    line_size += step_size-1;
                    line_size = step_size * (line_size / step_size);
                    
                }
                AsmDat.Add(string.Format("\tdc.{0}\t", dat_exp));
                for (int i = 0; i < (line_size / step_size);i++)
                {
                    if(i!=0)
                    {
                        AsmDat.Add(string.Format(","));
                    }

                    // Each word is written as two hex bytes in file order, so bytes 12 34 become
                    // 0x1234.
                    AsmDat.Add(string.Format("0x"));

                    for (int j = 0; j < step_size; j++)
                    {
                        if ((pointer - start_idx) != len)
                        {
                            AsmDat.Add(string.Format("{0:x2}", buf[pointer++]));
                            dat_cnt--;
                        }
                        else
                        {
                            // Pads the second half of the final word with 00 when len is odd, as
                            // in the 11-byte example above.
                            AsmDat.Add(string.Format("{0:x2}", 0));
                        }
                    }

                }

                AsmDat.Add(string.Format("\n"));

            }

        }

        /// <summary>
        /// Builds a little-endian value from 1, 2 or 4 bytes at pointer; for example, bytes 34 12
        /// with num 2 give 0x1234. Any other num returns 0, and pointer is a local copy, so callers
        /// advance it themselves.
        /// </summary>
        public static uint GetIntFromByte(byte[] buf, int pointer, int num)
        {
            uint ret = 0;
            switch (num)
            {
                case 1:
                    ret = buf[pointer++];
                    break;
                case 2:
                    ret |= buf[pointer++];
                    ret |= (uint)buf[pointer++] << 8;
                    break;
                case 4:
                    ret |= buf[pointer++];
                    ret |= (uint)buf[pointer++] << 8;
                    ret |= (uint)buf[pointer++] << 16;
                    ret |= (uint)buf[pointer++] << 24;
                    break;

            }


            return ret;
        }

    }
}
