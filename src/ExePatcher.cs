/*
 * Replaces text in an executable by writing new null-terminated strings into a copy of its bytes
 * and redirecting the four-byte pointers that referred to the old text. The constructor drives
 * every step: it collects [Config] key-value pairs, and on reaching [Patch] loads SrcEXE into one
 * memory stream shared by a reader and a writer, so the needed keys must come before that section.
 * Each patch line writes its text at a running write offset and records a mapping from old pointer
 * value to new pointer value. Afterwards the whole buffer is scanned for those old values, and the
 * result is saved to DestEXE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

namespace exetextpatcher
{
    class ExePatcher
    {
        /// <summary>
        /// Keys are stored lowercased, so lookups elsewhere use lowercase names; values keep their
        /// case.
        /// </summary>
        Dictionary<string, string> configOptions = new Dictionary<string, string>();
        /// <summary>
        /// Maps a pointer value as stored in the file (config address plus VirtualOffset) to the
        /// pointer value of the newly written text (its file offset plus OutputVirtual).
        /// </summary>
        Dictionary<int, int> offsetUpdates = new Dictionary<int, int>();
        /// <summary>
        /// Entries of offsetUpdates whose pointer is rewritten at every match rather than only the
        /// first; a leading '*' on a patch line adds one.
        /// </summary>
        List<int> keepOffsets = new List<int>();
        public ExePatcher(string configfilepath)
        {
            if (!File.Exists(configfilepath))
            {
                throw new FileNotFoundException("Could not find configuration file " + configfilepath);
            }
            string[] configlines = File.ReadAllLines(configfilepath);

            CurrentMode mode = CurrentMode.None;

            foreach(string line in configlines)
            {
                // Update current mode.
                if (line.StartsWith("["))
                {
                    // Headers must match exactly apart from case, so surrounding spaces make a
                    // header unknown and it throws.
                    switch (line.ToLower())
                    {
                        case "[config]":
                            mode = CurrentMode.Config;
                            break;
                        case "[patch]":
                            mode = CurrentMode.Patch;
                            StartPatchSection();
                            break;
                        default:
                            throw new Exception("Could not interpret section " + line);
                    }
                    continue;
                }

                if (line.Trim().StartsWith("//")) continue;
                // Only truly empty lines are skipped; a whitespace-only line reaches the section
                // readers and fails their format checks.
                if (line.Length == 0) continue;

                if (mode == CurrentMode.Config)
                {
                    ReadConfigLine(line.Trim());
                }

                if (mode == CurrentMode.Patch)
                {
                    // Patch lines are not trimmed, so '*' or '0x' must be the first character.
                    ReadPatchLine(line);
                }


            }

            // Pointers are rewritten only after every patch line has registered its mapping.
            PatchPointers();

            FinishUpdate();
        }

        enum CurrentMode
        {
            None = 0,
            Config = 1,
            Patch = 2
        }

        private void ReadConfigLine(string line)
        {
            if (!line.Contains("=")) throw new Exception("Lines in the [Config] section must be an assignment!");

            // Parse assignment.
            string[] args = line.Split(new char[] { '='}, StringSplitOptions.RemoveEmptyEntries);
            // Empty pieces are dropped and only the first two are used, so "key=a=b" stores "a",
            // while "key=" throws.
            if(args.Length <= 1) throw new Exception("Lines in the [Config] section must have a valid assignemnt!");


            // Add to config options, replacing with new value if it already exists.
            configOptions[args[0].Trim().ToLower()] = args[1].Trim();

        }

        MemoryStream ms;
        BinaryReader br;
        BinaryWriter bw;

        int writeoffset;
        int virtualoffset;
        int outputoffset;


        Encoding enc;

        Encoding GetEncodingMode()
        {
            // Code page 932 (Shift-JIS) is only found once the code-page encodings are registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The flags are checked in this order, so the first one set to true wins; with none
            // set, UTF-8 is used.
            if (configOptions.ContainsKey("useutf8") && configOptions["useutf8"].ToLower() == "true") return Encoding.UTF8;
            if (configOptions.ContainsKey("useunicode") && configOptions["useunicode"].ToLower() == "true") return Encoding.Unicode;
            if (configOptions.ContainsKey("usesjis") && configOptions["usesjis"].ToLower() == "true") return Encoding.GetEncoding(932);
            return Encoding.UTF8;
        }

        void StartPatchSection()
        {
            CheckKey("SrcEXE");
            CheckKey("DestEXE");
            // Each value is read as hex, e.g. "0x1000" and "1000" both give 4096.
            writeoffset = ReadHexValue("WriteTextAt");
            virtualoffset = ReadHexValue("VirtualOffset");
            outputoffset = ReadHexValue("OutputVirtual");
            
            if (!File.Exists(configOptions["srcexe"])) throw new FileNotFoundException("SrcEXE file "+configOptions["srcexe"]+" could not be found.");

            byte[] exefilecontents = File.ReadAllBytes(configOptions["srcexe"]);
            // A stream created over an existing array cannot grow, so all written text must fit
            // inside the source file's length.
            ms = new MemoryStream(exefilecontents);
            br = new BinaryReader(ms);
            bw = new BinaryWriter(ms);

            enc = GetEncodingMode();
        }

        void CheckKey(string keyname)
        {
            if (!configOptions.ContainsKey(keyname.ToLower())) throw new Exception("Could not process: required config value '" + keyname + "' missing.");
        }

        int ReadHexValue(string key)
        {
            CheckKey(key);

            string val = configOptions[key.ToLower()];
            // Only a lowercase prefix is removed; "0X" stays and the parse fails.
            if (val.StartsWith("0x")) val = val.Substring(2);

            int address;
            if(!int.TryParse(val, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out address))
            {
                throw new Exception("Could not convert "+key+" value to proper address.");
            }

            return address;
        }

        void ReadPatchLine(string line)
        {
            bool keepOffset = false;

            if (line.StartsWith("*"))
            {
                keepOffset = true;
                line = line.Substring(1);
            }

            if (!line.Contains(":")||(!line.StartsWith("0x"))) throw new Exception("Lines in the patch section must specify a hex offset in the format of \"0x00000000:text to update\".");


            // Limiting the split to two parts keeps any further colons inside the text.
            string[] args = line.Split(new char[] { ':' }, 2, StringSplitOptions.None);
            int address;
            if(!int.TryParse(args[0].Substring(2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out address)) throw new Exception("Could not parse address on line: " + line);

            if (offsetUpdates.ContainsKey(address+virtualoffset)) throw new Exception("Cannot re-add address 0x" + address.ToString("X") + ", it has already been assigned.");
            // Example: with VirtualOffset and OutputVirtual both 0x400000, "0x1234:Hi" written at
            // 0x5000 maps 0x401234 to 0x405000.
            offsetUpdates.Add(address + virtualoffset, writeoffset+outputoffset);
            if (keepOffset)
            {
                keepOffsets.Add(address + virtualoffset);
            }

            ms.Seek(writeoffset, SeekOrigin.Begin);

            // The appended terminator makes each string null-terminated; a literal backslash-n in
            // the config becomes a newline.
            string textstr = args[1] + "\0";
            textstr = textstr.Replace("\\n", "\n");
            byte[] textbytes = Encoding.UTF8.GetBytes(textstr);
            // The text is then re-encoded into the encoding chosen when the patch section started.
            var encodedbytes = Encoding.Convert(Encoding.UTF8, enc, textbytes);

            bw.Write(encodedbytes);

            // The next string starts right after this one's terminator.
            writeoffset = (int)ms.Position;
        }

        void PatchPointers()
        {
            // Every byte offset is tried, not just aligned ones, so a pointer stored at any
            // alignment is found, up to the last four bytes of the file.
            for(int i = 0; i <= ms.Length-4;i++)
            {
                ms.Seek(i, SeekOrigin.Begin);
                // BinaryReader reads little-endian, so stored pointers are matched in that byte
                // order.
                int val = br.ReadInt32();
                if (offsetUpdates.ContainsKey(val))
                {
                    ms.Seek(i, SeekOrigin.Begin);
                    bw.Write(offsetUpdates[val]);
                    // Ordinary entries are removed after their first match, so only the first
                    // occurrence is rewritten; kept entries rewrite every occurrence.
                    if (!keepOffsets.Contains(val))
                    {
                        offsetUpdates.Remove(val);
                    }

                }
            }

            // Kept entries are never removed, so a count above theirs means some ordinary entries
            // went unmatched.
            if(offsetUpdates.Count != keepOffsets.Count)
            {
                string unfound = "Did not find pointers for the following addresses:";
                foreach(var kvp in offsetUpdates)
                {
                    if (!keepOffsets.Contains(kvp.Key))
                    {
                        // Subtracting VirtualOffset reports each address as written in the config.
                        unfound += " 0x" + (kvp.Key - virtualoffset).ToString("X");
                    }
                }
                Console.WriteLine(unfound);
            }
        }

        void FinishUpdate()
        {
            bw.Flush();
            // ToArray copies the whole buffer whatever the stream position is.
            byte[] newexe = ms.ToArray();
            File.WriteAllBytes(configOptions["destexe"], newexe);
        }




    }
}
