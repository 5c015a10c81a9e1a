/*
 * Reads and writes a TEDS memory device through two callbacks: runTeds sends a raw command frame
 * and takeTeds returns the next reply, and each runTeds call here is followed by exactly one
 * takeTeds call. Acquire follows a family-code script to read the basic TEDS and template data.
 * ReadUserData decodes a 7-bit text area that follows the template data. The SysCheck methods keep
 * a "{: ... }" command block inside that text. They read the block, merge new tokens into it,
 * splice it back between the surrounding user text and rewrite only the changed 8-byte blocks with
 * a scratchpad write, verify and copy sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using DalleVex.Om.PpcLib.Modules;
using DalleVex.TEDS;

namespace DalleVex.Om.Acquisitions
{
    public class TedsAcquisition
    {
        /// <summary>
        /// Latest reply or outcome. It starts as NotRun, and Acquire replaces it on each call.
        /// Status and GetTabularData report from it.
        /// </summary>
        private TedsDataEventArgs _tedsData;
        /// <summary>
        /// Compared case-insensitively with the family file's Device string. ReadUserData and
        /// WriteUserData refuse any other device.
        /// </summary>
        private const string Ds2431 = "2431";
        private const int MicFamilyCode = 45;
        /// <summary>
        /// One-byte device commands. Each is placed right after the three-byte "SW" header of a
        /// frame.
        /// </summary>
        private const byte ReadMemoryCommand = 0xf0;
        private const byte WriteScratchPadCommand = 0x0f;
        private const byte ReadScratchPadCommand = 0xaa;
        private const byte CopyScratchPadCommand = 0x55;

        private const string RL = "RL";  //Reference Level
        private const string RF = "RF";  //Reference Freq
        private const string RT = "RT";  //Reference Temp
        private const string RP = "RP";  //Reference Pressure

        private const string TC1 = "Tc";  //Coefficient 1
        private const string TC2 = "Tc2";  //Coefficient 2

        private const string EnvCommand = "env";
        private const string EnvResponse = "Env";
        private const string DefaultFreq = "250";

        /// <summary>
        /// Width that temperature coefficients are left-padded to, so a Tc or Tc2 value always
        /// takes the same number of characters in the stored text.
        /// </summary>
        private const int TemperatureConstantFieldLength = 9;

        private const string PidResponse = "Pid";
        private const string PidCommand = "pid";
        private const int PidLength = 6;
        /// <summary>
        /// Markers that delimit the command block inside the user text. Searches for both are
        /// case-insensitive.
        /// </summary>
        private const string cmdStart = "{:";
        private const string cmdEnd = "}";
        /// <summary>
        /// Default coefficients used by InitSysCheckUserData when a "246AE" or "246AO" mic has no
        /// valid Pid block. For example, "18.1e-3" has 7 characters and becomes "  18.1e-3".
        /// </summary>
        private static readonly string tc1AE = MakePaddedString("18.1e-3", TemperatureConstantFieldLength);
        private static readonly string tc2AE = MakePaddedString("-105.0e-6", TemperatureConstantFieldLength);
        private static readonly string tc1AO = MakePaddedString("11.1e-3", TemperatureConstantFieldLength);
        private static readonly string tc2AO = MakePaddedString("-82.0e-6", TemperatureConstantFieldLength);


        public TedsAcquisition()
        {
            _tedsData = new TedsDataEventArgs(TedsDataEventArgs.RunStatus.NotRun);
        }

        /// <summary>
        /// Set only when Acquire succeeds and cleared at the start of each Acquire, so IsValid
        /// shows whether the last acquisition succeeded.
        /// </summary>
        public BasicTeds BasicData { get; private set; }

        public TedsDataEventArgs.RunStatus Status { get { return _tedsData.Status; } }

        public bool IsValid { get { return BasicData != null; } }

        /// <summary>
        /// The first takeTeds reply is used without sending a command, and must report Success and
        /// a real family before the family script runs. _tedsData ends up holding whichever reply
        /// decided the result.
        /// </summary>
        public bool Acquire(Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            BasicData = null;
            var tdd = takeTeds();
            _tedsData = tdd;
            if (tdd.Status != TedsDataEventArgs.RunStatus.Success || tdd.Family == TeDS.TEDS_FAMILY_NONE)
                return false;

            //setup the family file
            var (binaryData, basicData, tedsData, familyCode, success) = ReadFamilyCodeAndTemplateData(tdd.Family, takeTeds, runTeds);
            _tedsData = tedsData;
            if (!success) { return false; }
            BasicData = basicData;
            return true;
        }

        /// <summary>
        /// Runs the family file's command script, then parses the collected bytes as a bit stream:
        /// 8 bits are skipped, a 2-bit mode must be 0, and an 8-bit template id selects the TDL
        /// parser. ReadUserData continues reading the returned stream from its current Index.
        /// </summary>
        private static (BitStream binaryData, BasicTeds basicData, TedsDataEventArgs tedsData, int familyCode, bool success) ReadFamilyCodeAndTemplateData(int familyCode, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            TedsDataEventArgs tdd = null;
            var family = FamilyCodeFile.LoadFamilyCodeForDevice(familyCode);
            while (true)
            {
                // IsComplete is checked after NexCommand, so a command obtained once the family
                // reports completion is never sent.
                var cmd = family.NexCommand();
                if (family.IsComplete)
                    break;
                runTeds(cmd);
                tdd = takeTeds();
                // Any failed reply stops the script and is returned, so the caller sees that
                // reply's status.
                if (tdd.Status != TedsDataEventArgs.RunStatus.Success)
                    return (null, null, tdd, familyCode, false);
                family.LoadData(tdd.Data);
            }

            var rawFamily = new BitStream(family.GetBytes);

            rawFamily.GetBitField(8);
            var mode = rawFamily.GetBitField(2);
            // Any mode other than 0 is reported as a ParseError, and no template data is read.
            if (mode != 0)
            {
                tdd = new TedsDataEventArgs(TedsDataEventArgs.RunStatus.ParseError);
                return (null, null, tdd, familyCode, false);
            }
            var templateId = rawFamily.GetBitField(8);
            var data = family.GetBasicTeds(templateId >= 25);
            data.Add(TedsUtils.TedsTemplateId, templateId);

            var tdlFile = TdlFile.LoadTdlForDevice(templateId);
            var elements = tdlFile.ParseDataBlock(rawFamily);
            // ParseDataBlock returns rows of name and value pairs. Each row is added to the basic
            // data after the template id.
            for (var e = 0; e < elements.GetLength(0); ++e)
            {
                data.Add(elements[e, 0], elements[e, 1]);
            }
            return (rawFamily, data, tdd, familyCode, true);
        }

        /// <summary>
        /// Returns every page of the mic family's memory as raw bytes, including each page's
        /// leading checksum byte. It returns null when the first reply is not a success or the
        /// family is not MicFamilyCode.
        /// </summary>
        public byte[] ReadTedsMemory(Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            var tdd = takeTeds();
            if (tdd.Status == TedsDataEventArgs.RunStatus.Success && tdd.Family == MicFamilyCode)
            {
                var memBytes = new List<byte>();
                var family = FamilyCodeFile.LoadFamilyCodeForDevice(tdd.Family);
                for (var i = 0; i < family.Pages; i++)
                    memBytes.AddRange(ReadMemoryPage2431((byte)i, (byte)family.PageSize, takeTeds, runTeds, true));
                return memBytes.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Decodes the user text that follows the template data. The selector indices it returns
        /// locate that text in full device memory, and WriteUserData and RunSysCheckCommand pass
        /// them back unchanged. It returns empty strings and -1 indices when no user text area is
        /// present.
        /// </summary>
        public (string SysCheckData, int SysCheckSelectorByteIndex, int SysCheckSelectorBitIndex, string SysCheckUserData) ReadUserData(int familyCode, bool verifySysCheck, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            var (dataBytes, basicData, tedsData, code, success) = ReadFamilyCodeAndTemplateData(familyCode, takeTeds, runTeds);
            if (!success)
            {
                throw new Exception(TedsUtils.SysCheckCommandError);
            }

            var modelNumber = string.Empty;
            // With verification on, the model number must start with "246" and the manufacturer id
            // must be "24". Otherwise the mic is reported as not found.
            if (verifySysCheck)
            {
                modelNumber = basicData.LookupVariable(TedsUtils.TedsModelNumber);
                if (!modelNumber.StartsWith("246") ||
                    !basicData.LookupVariable(TedsUtils.TedsManfId)
                    .Equals("24", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception(TedsUtils.SysCheckMicNotFound);
                }
            }

            if (code != MicFamilyCode)
            {
                throw new Exception(TedsUtils.SysCheckCommandError);
            }

            var family = FamilyCodeFile.LoadFamilyCodeForDevice(code);
            if (!family.Device.Equals(Ds2431, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception(TedsUtils.SysCheckCommandError);
            }

            const byte numBitsPerByte = 8;
            // Derived before the marker bits are consumed. For example, a stream Index of 100 bits
            // gives byteIndex 8 + 12 = 20 and bitIndex 4.
            var byteIndex = 8 + dataBytes.Index / numBitsPerByte;
            var bitIndex = dataBytes.Index % numBitsPerByte;
            // The GetBitField calls consume bits, so the 3-bit marker is skipped before the text
            // is decoded. If the first 2 bits are not 3, the final bit is not read.
            if (dataBytes.Index >= dataBytes.Count ||
                dataBytes.GetBitField(2) != 3
                || dataBytes.GetBitField(1) != 1) return (string.Empty, -1, -1, string.Empty);
            var memBytes = new List<byte>();
            // Starts at page 1 and strips each page's checksum byte. A failed page read ends the
            // loop, and the text is decoded from the pages read so far.
            for (byte i = 1; i < family.Pages; i++)
            {
                var bytes = ReadMemoryPage2431(i, (byte)family.PageSize, takeTeds, runTeds, false);
                if (bytes == null) { break; }
                memBytes.AddRange(bytes);
            }
            var newData = dataBytes.AddBytes(memBytes.ToArray());
            var sysCheckUserData = string.Empty;
            if (verifySysCheck)
            {
                var verStr = basicData.LookupVariable(TedsUtils.TedsVersionLetter);
                // Turns the stored numbers into letters, where 1 gives 'A'. For example, letter
                // "1" and number "5" append "AE" to the model number.
                var ver = (char)('A' + byte.Parse(verStr) - 1);
                var verNumStr = basicData.LookupVariable(TedsUtils.TedsVersionNumber);
                var verNum = (char)('A' + byte.Parse(verNumStr) - 1);
                sysCheckUserData = $"{modelNumber}{ver}{verNum}";
            }
            // Only whole 7-bit characters are decoded. For example, 100 remaining bits give 100 -
            // 2 = 98 bits, which is 14 characters.
            return (TdlHelper.BuildString(newData, newData.Count - newData.Index - (newData.Count - newData.Index) % 7, 7, true), byteIndex, bitIndex, sysCheckUserData);
        }

        /// <summary>
        /// Turns the stored block into a list of values. Reference values missing from the text are
        /// still added: Level, Temperature and Pressure with empty strings, and Frequency with
        /// DefaultFreq "250". With refValuesOnly set, the three Env readings are left out.
        /// </summary>
        public IEnumerable<SysCheckValue> ParseSysCheckValues(string userData, bool refValuesOnly)
        {
            if (!VerifySysCheckMicFromUserData(userData))
            {
                throw new Exception(TedsUtils.SysCheckMicNotFound);
            }

            var items = userData.Split(' ');
            List<SysCheckValue> cmds = new List<SysCheckValue>();
            var validRefPressure = false;
            var validRefTemp = false;
            var validFreq = false;
            var validRefLevel = false;
            for (int i = 0; i < items.Length; ++i)
            {
                // The reference tags take the very next token, which is empty if two spaces follow
                // the tag. The Env readings use FindNextStringPart instead, which skips empty
                // tokens.
                if (items[i] == RL)
                {
                    validRefLevel = true;
                    cmds.Add(new SysCheckValue(SysCheckField.Level, items[++i], true));
                    continue;
                }
                if (items[i] == RT)
                {
                    validRefTemp = true;
                    cmds.Add(new SysCheckValue(SysCheckField.Temperature, items[++i], true));
                    continue;
                }
                if (items[i] == RF)
                {
                    validFreq = true;
                    cmds.Add(new SysCheckValue(SysCheckField.Frequency, items[++i], true));
                    continue;
                }
                if (items[i] == RP)
                {
                    validRefPressure = true;
                    cmds.Add(new SysCheckValue(SysCheckField.Pressure, items[++i], true));
                    continue;
                }
                // The three tokens after "Env" are read in order as actual level, pressure and
                // humidity. Pressure can therefore appear twice, once as a reading and once as a
                // reference.
                if (items[i] == EnvResponse)
                {
                    if (refValuesOnly) { continue;}
                      
                    cmds.Add(new SysCheckValue(SysCheckField.ActualLevel, FindNextStringPart(items, ref i), false));
                    cmds.Add(new SysCheckValue(SysCheckField.Pressure, FindNextStringPart(items, ref i), false));
                    cmds.Add(new SysCheckValue(SysCheckField.Humidity, FindNextStringPart(items, ref i), false));
                }
            }
            if (!validRefLevel)
            {
                cmds.Add(new SysCheckValue(SysCheckField.Level, string.Empty, true));
            }
            if (!validRefTemp)
            {
                cmds.Add(new SysCheckValue(SysCheckField.Temperature, string.Empty, true));
            }
            if (!validFreq)
            {
                cmds.Add(new SysCheckValue(SysCheckField.Frequency, DefaultFreq, true));
                validFreq = true;
            }
            if (!validRefPressure)
            {
                cmds.Add(new SysCheckValue(SysCheckField.Pressure, string.Empty, true));
            }
            return cmds;
        }

        /// <summary>
        /// Reads one page with the ReadMemory command. The address is pageNum * pageSize truncated
        /// to a byte; for example, page 3 of 32 bytes starts at 96.
        /// </summary>
        private static byte[] ReadMemoryPage2431(byte pageNum, byte pageSize, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds, bool includeCheckSum)
        {
            var pageStartAddress = (byte)(pageNum * pageSize);
            // The header's third byte, 0x03, counts the three bytes after it: the command and two
            // address bytes. The trailing 'R' and pageSize ask for that many reply bytes, in the
            // same form that SendReadBytesCommand builds.
            var cmd = new byte[]
            {
                //Pro-Lite header start
                (byte) 'S',
                (byte) 'W',
                0x03,
                // TEDS command
                ReadMemoryCommand,
                pageStartAddress,
                0x00,
                //normal TEDS command
                (byte)'R',
                pageSize
            };
            runTeds(cmd);
            var tdd = takeTeds();
            if (tdd.Status != TedsDataEventArgs.RunStatus.Success)
            {
                return null;
            }

            // Without the checksum, byte 0 of the reply is dropped and pageSize - 1 bytes are
            // returned.
            if (includeCheckSum) { return tdd.Data; }

            var bytes = new byte[pageSize - 1];
            Array.Copy(tdd.Data, 1, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Writes a complete TEDS image in 8-byte blocks starting at address 0, and stops at the
        /// first block that fails.
        /// </summary>
        public bool WriteStdTeds(byte[] tedsData, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            byte blockAddress = 0;
            var pagedTedsData = new List<byte>();
            // A 124-byte image is 4 pages of 31 data bytes. Each page is copied to offset 1 of a
            // 32-byte page, which leaves byte 0 free for the checksum.
            if (tedsData.Length == 124) // Unpaged TEDS 
            {
                for (var i = 0; i < 4; ++i)
                {
                    var subData = new byte[32];
                    Array.Copy(tedsData, i * 31, subData, 1, 31);
                    pagedTedsData.AddRange(subData);
                }
            }
            else
            {
                pagedTedsData.AddRange(tedsData);
            }

            // build out sysCheckData buffer, preparing it to be split on 8 byte boundaries
            var sysCheckData = pagedTedsData.ToArray();
            // Each 32-byte page's byte 0 is set so that the whole page sums to zero modulo 256.
            for (var i = 0; i < pagedTedsData.Count; i += 32)
            {
                sysCheckData[i] = ComputeCheckSum(sysCheckData, i + 1, 31);
            }

            // for each item in sysCheckData build an 8 byte block
            for (int index = 0; index < sysCheckData.Length; index += 8)
            {
                byte[] dataBlock = new byte[8];
                for (var i = 0; i < dataBlock.Length; ++i)
                {
                    dataBlock[i] = sysCheckData[i + index];
                }
                // blockAddress grows by 8 for each block, so block n is written to address 8n.
                if (!WriteTedsDataBlock(blockAddress, dataBlock, takeTeds, runTeds))
                {
                    return false;
                }
                blockAddress += 8;
            }
            return true;
        }

        /// <summary>
        /// Returns the two's-complement negation of the byte sum. For example, bytes 0x10 and 0x20
        /// sum to 0x30 and give 0xD0, and 0x30 + 0xD0 = 0x100, which is 0 modulo 256.
        /// </summary>
        private static byte ComputeCheckSum(byte[] bytes)
        {
            return ComputeCheckSum(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The range is clamped to the array length, so a count that runs past the end only sums
        /// the bytes that exist.
        /// </summary>
        private static byte ComputeCheckSum(byte[] bytes, int index, int numBytes)
        {
            var sum = 0;
            for (var i = index; i < Math.Min(bytes.Length, index + numBytes); ++i)
            {
                sum += bytes[i];
            }
            return (byte)(-sum);
        }

        /// <summary>
        /// List version of the same checksum, used by WriteUserData on its working copy of memory.
        /// </summary>
        private static byte ComputeCheckSum(List<byte> bytes, int index, int numBytes)
        {
            var sum = 0;
            for (var i = index; i < Math.Min(bytes.Count, index + numBytes); ++i)
            {
                sum += bytes[i];
            }
            return (byte)(-sum);
        }

        /// <summary>
        /// Writes one 8-byte block in three checked steps: write scratchpad, read the scratchpad
        /// back and compare it, then copy the scratchpad to memory. Any failed reply or mismatch
        /// returns false before the copy, so a block that does not read back correctly is never
        /// committed.
        /// </summary>
        private bool WriteTedsDataBlock(byte addr, byte[] dataBlock, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            const int PageSize = 8;
            const int OverheadSize = 6;
            const int HeaderSize = 3; //Pro-Lite header, not included in the length byte

            var cmd = new byte[PageSize + OverheadSize];
            //Pro-Lite header
            cmd[0] = (byte)'S';
            cmd[1] = (byte)'W';
            // The length byte excludes the header. With 14 bytes in total it is 11: the command,
            // two address bytes and 8 data bytes.
            cmd[2] = (byte)(cmd.Length - HeaderSize);
            //TEDS command
            cmd[3] = WriteScratchPadCommand;
            cmd[4] = addr;
            cmd[5] = 0;
            //PageSize bytes of dataBlock
            Array.Copy(dataBlock, 0, cmd, 6, PageSize);

            runTeds(cmd);
            var tdd = takeTeds();
            if (tdd.Status != TedsDataEventArgs.RunStatus.Success)
            {
                return false;
            }

            // The pause comes before the 2-byte read that follows the scratchpad write. Only a
            // failed read stops the method; the returned bytes are not checked.
            Thread.Sleep(50);

            if (SendReadBytesCommand(2, takeTeds, runTeds) == null)
            {
                return false;
            }

            cmd = new byte[HeaderSize + 1];
            //Pro-Lite header
            cmd[0] = (byte)'S';
            cmd[1] = (byte)'W';
            cmd[2] = 1;
            //TEDS command
            cmd[3] = ReadScratchPadCommand;
            runTeds(cmd);
            tdd = takeTeds();
            if (tdd.Status != TedsDataEventArgs.RunStatus.Success)
            {
                return false;
            }
            // The readback must have three bytes ahead of the data. The 8 data bytes are then
            // compared at offsets 3 to 10 of the 13 bytes requested.
            var scratchPadBytes = SendReadBytesCommand(HeaderSize + PageSize + 2, takeTeds, runTeds);
            if (scratchPadBytes == null || scratchPadBytes.Length < 3 + dataBlock.Length)
            {
                return false;
            }
            for (var i = 0; i < dataBlock.Length; ++i)
            {
                if (dataBlock[i] != scratchPadBytes[3 + i])
                {
                    return false;
                }
            }


            cmd = new byte[HeaderSize + 4];
            //Pro-Lite header
            cmd[0] = (byte)'S';
            cmd[1] = (byte)'W';
            // Length byte 4 covers the command, the two address bytes and the 0x7 byte.
            cmd[2] = (byte)(cmd.Length - HeaderSize);
            //TEDS command
            cmd[3] = CopyScratchPadCommand;
            cmd[4] = addr;
            cmd[5] = 0;
            cmd[6] = 0x7;
            runTeds(cmd);
            tdd = takeTeds();
            if (tdd.Status != TedsDataEventArgs.RunStatus.Success)
            {
                return false;
            }

            Thread.Sleep(50);

            var result = SendReadBytesCommand(1, takeTeds, runTeds);
            // The copy counts as done only when exactly one byte comes back and it equals 0xaa.
            if (result == null || result.Length != 1 || result[0] != 0xaa)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rewrites the user text region. It reads all of memory, packs the text as 7-bit
        /// characters starting at the selector bit, zeroes everything after the text, recomputes
        /// every page checksum, and writes only the 8-byte blocks that differ from what was read.
        /// </summary>
        public bool WriteUserData(int familyCode, int selectorByteIndex, int selectorBitIndex, string userData, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            if (familyCode != MicFamilyCode )
            {
                return false;
            }

            var family = FamilyCodeFile.LoadFamilyCodeForDevice(familyCode);
            if (!family.Device.Equals(Ds2431, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            var memBytes = new List<byte>();
            for (var i = 0; i < family.Pages; i++)
                memBytes.AddRange(ReadMemoryPage2431((byte)i, (byte)family.PageSize, takeTeds, runTeds, true));

            var oldMemBytes = memBytes.ToArray();
            var packer = new BitStreamPacker();
            // Carries over the bits of the selector byte that come before the selector bit, so
            // data sharing that byte is kept.
            packer.AddBits(memBytes[selectorByteIndex], (byte)(selectorBitIndex % 8));

            const byte sevenToSerialize = 7;
            const byte sevenBits = 3;
            // Writes the value 7 in 3 bits. ReadUserData needs 2 bits equal to 3 followed by 1 bit
            // equal to 1 before it decodes any text.
            packer.AddBits(sevenToSerialize, sevenBits);

            foreach (var ch in userData)
            {
                packer.AddBits((byte)ch, sevenToSerialize);
            }
            var newBytes = packer.ToArray();
            var byteIndex = selectorByteIndex;
            foreach (var bt in newBytes)
            {
                // Byte 0 of each page holds the checksum and is skipped. With a page size of 32,
                // for example, after index 63 the next byte goes to 65.
                if (byteIndex % family.PageSize == 0)
                {
                    byteIndex++;
                }
                // Text that runs past the end of memory throws before anything is written to the
                // device.
                if (byteIndex >= memBytes.Count)
                {
                    throw new Exception(TedsUtils.SysCheckUserDataExceedsMaxMemoryError);
                }
                memBytes[byteIndex++] = bt;
            }

            // Clears the rest of memory so that no earlier longer text is still decoded after the
            // new text.
            for (var i = byteIndex; i < memBytes.Count; ++i)
            {
                memBytes[i] = 0;
            }

            for (var pageNum = 0; pageNum < family.Pages; ++pageNum)
            {
                // Covers bytes 1 to PageSize - 1 of each page, so every page sums to zero once its
                // byte 0 is stored.
                memBytes[family.PageSize * pageNum] = ComputeCheckSum(memBytes, (pageNum * family.PageSize) + 1, (family.PageSize - 1));
            }

            const int pageSize = 8;
            byte blockAddress = 0;
            for (var index = 0; index < memBytes.Count; index += pageSize)
            {
                var dataBlock = new byte[pageSize];
                for (var i = 0; i < dataBlock.Length; ++i)
                {
                    dataBlock[i] = memBytes[i + index];
                }

                // Unchanged blocks are skipped, so the number of device writes matches the number
                // of blocks that changed.
                if (!AreArraysEqual(dataBlock, 0, oldMemBytes, blockAddress, pageSize))
                {
                    if (!WriteTedsDataBlock(blockAddress, dataBlock, takeTeds, runTeds))
                    {
                        return false;
                    }
                }
                blockAddress += pageSize;
            }
            return true;
        }

        private static string NumSpaces(int numChars)
        {
            return new string(' ', numChars);
        }

        /// <summary>
        /// Initializes the command block on a mic whose text starts "246AE" or "246AO". It writes a
        /// blank "pid" placeholder, waits 2 seconds and reads the text again. If no valid Pid is
        /// present by then, empty arguments get the built-in defaults. The final block is spliced
        /// into the original text. On any exception the original text is written back and the
        /// exception is rethrown.
        /// </summary>
        public bool InitSysCheckUserData(int familyCode, int selectorByteIndex, int selectorBitIndex, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds, string pid, string tc1, string tc2)
        {
            var (SysCheckData, SysCheckSelectorByteIndex, SysCheckSelectorBitIndex, SysCheckUserData) = ReadUserData(familyCode, true, takeTeds, runTeds);
            if (!SysCheckUserData.StartsWith("246AE") && !SysCheckUserData.StartsWith("246AO"))
            {
                throw new Exception(TedsUtils.SysCheckMicNotFound);
            }

            try
            {
                // The placeholder is "pid" followed by six spaces. VerifySysCheckMicFromUserData
                // cannot parse spaces as hex, so the text only passes the check later if it holds
                // a real Pid value by then.
                WriteUserData(familyCode, selectorByteIndex, selectorBitIndex, SysCheckUserData + $" {cmdStart} " + PidCommand + " " + NumSpaces(PidLength) + $" {cmdEnd}", takeTeds, runTeds);
                Thread.Sleep(2000);
                var (SysCheckData2, _, _, SysCheckUserData2) = ReadUserData(familyCode, false, takeTeds, runTeds);
                if (!VerifySysCheckMicFromUserData(SysCheckData2))
                {
                    // UserData does not contain cmd start, use default values

                    if (string.IsNullOrEmpty(pid))
                    {
                        // The hex value 0x3F has bits 0x20, 0x8 and 0x1 set, which are the three
                        // bits VerifySysCheckMicFromUserData requires.
                        pid = "00003F";
                    }

                    if (SysCheckUserData.StartsWith("246AE"))
                    {
                        if (string.IsNullOrEmpty(tc1))
                        {
                            tc1 = tc1AE;
                        }

                        if (string.IsNullOrEmpty(tc2))
                        {
                            tc2 = tc2AE;
                        }
                    }
                    else if (SysCheckUserData.StartsWith("246AO"))
                    {
                        if (string.IsNullOrEmpty(tc1))
                        {
                            tc1 = tc1AO;
                        }

                        if (string.IsNullOrEmpty(tc2))
                        {
                            tc2 = tc2AO;
                        }
                    }
                }
                var sb = new StringBuilder(SysCheckUserData + $" {cmdStart}");
                if (!string.IsNullOrEmpty(pid))
                {
                    // Left-pads with zeros to six characters. For example, "3F" becomes "00003F".
                    while (pid.Length < PidLength)
                    {
                        pid = pid.Insert(0, "0");
                    }
                    sb.AppendFormat(" {0} {1}", PidResponse, pid.ToUpper()); //always make hex caps upon sending
                }
                else
                {
                    // An empty pid keeps a blank six-space field after "pid", so the block keeps
                    // the same layout.
                    sb.AppendFormat(" pid {0}", NumSpaces(PidLength));
                }

                if (!string.IsNullOrEmpty(tc1))
                {
                    sb.AppendFormat(" {0} {1}", TC1, MakePaddedString(tc1, TemperatureConstantFieldLength));
                }
                else
                {
                    sb.AppendFormat(" tc {0}", NumSpaces(TemperatureConstantFieldLength));
                }

                if (!string.IsNullOrEmpty(tc2))
                {
                    sb.AppendFormat(" {0} {1}", TC2, MakePaddedString(tc2, TemperatureConstantFieldLength));
                }
                else
                {
                    sb.AppendFormat(" tc2 {0}", NumSpaces(TemperatureConstantFieldLength));
                }

                sb.Append($" {cmdEnd}");
                // The block begins with SysCheckUserData, and
                // CombineSysCheckCommandWithActualUserData drops that prefix when it matches the
                // kept leading text, so the model text is not written twice.
                return WriteUserData(familyCode, selectorByteIndex, selectorBitIndex, CombineSysCheckCommandWithActualUserData(SysCheckData, sb.ToString()), takeTeds, runTeds);
            }
            catch (Exception)
            {
                WriteUserData(familyCode, selectorByteIndex, selectorBitIndex, SysCheckData, takeTeds, runTeds);
                throw;
            }
        }

        /// <summary>
        /// Splices a new command block into the existing user text. When the old text has a block,
        /// the text before "{:" and after "}" is kept around the new block. When it has neither
        /// marker, the old text is trimmed of surrounding whitespace and kept in front.
        /// </summary>
        private static string CombineSysCheckCommandWithActualUserData(string oldUserData, string sysCheckCmd)
        {
            var trimBeginUserData = string.Empty;
            var trimEndUserData = string.Empty;
            var sysCheckCommandStart = oldUserData.IndexOf(cmdStart, StringComparison.InvariantCultureIgnoreCase);
            var sysCheckCommandEnd = oldUserData.IndexOf(cmdEnd, sysCheckCommandStart + 1,
                StringComparison.InvariantCultureIgnoreCase);
            if (sysCheckCommandStart < 0 && sysCheckCommandEnd < 0)
            {
                // no indications of syscheck commands to remove, so preserve whitespace

                // step 1 advance to actual userData 
                var beginUserDataIndex = -1;
                for (var i = 0; i < oldUserData.Length && beginUserDataIndex < 0; ++i)
                {
                    if (!char.IsWhiteSpace(oldUserData[i]))
                    {
                        beginUserDataIndex = i;
                    }
                }

                var endUserDataIndex = -1;
                // step 2 back up from end to actual userData 
                if (beginUserDataIndex >= 0)
                {
                    for (var i = oldUserData.Length - 1; i >= 0 && endUserDataIndex < 0; --i)
                    {
                        if (!char.IsWhiteSpace(oldUserData[i]))
                        {
                            endUserDataIndex = i;
                        }
                    }
                }

                // Only text of at least two characters, between its first and last non-blank
                // character, is kept.
                if (beginUserDataIndex >= 0 && endUserDataIndex - beginUserDataIndex > 0)
                {
                    // has normal user data, use it
                    trimBeginUserData = oldUserData.Substring(beginUserDataIndex, endUserDataIndex + 1 - beginUserDataIndex);
                }
            }
            else
            {
                // Text before the block is kept only when "{:" is not at position 0.
                if (sysCheckCommandStart > 0 && sysCheckCommandEnd < oldUserData.Length)
                {
                    trimBeginUserData = oldUserData.Substring(0, sysCheckCommandStart);
                }
                if (sysCheckCommandEnd < oldUserData.Length)
                {
                    trimEndUserData = oldUserData.Substring(sysCheckCommandEnd + 1);
                }
            }

            var forWrite = new StringBuilder();
            if (!string.IsNullOrEmpty(trimBeginUserData))
            {
                forWrite.Append(trimBeginUserData);
                if (!trimBeginUserData.EndsWith(" ", StringComparison.InvariantCultureIgnoreCase))
                {
                    forWrite.Append(' ');
                }
            }

            // Drops the kept leading text from the front of the new block when it begins with that
            // text. For example, old text "246AE" and a block "246AE {: ... }" give "246AE {: ...
            // }" and not "246AE 246AE {: ... }".
            forWrite.Append(sysCheckCmd.StartsWith(trimBeginUserData) ? sysCheckCmd.Substring(trimBeginUserData.Length) : sysCheckCmd);

            if (!string.IsNullOrEmpty(trimEndUserData))
            {
                // Adds a single space between the block and any trailing text that does not
                // already start with one.
                if (!trimEndUserData.StartsWith(" ", StringComparison.InvariantCultureIgnoreCase))
                {
                    forWrite.Append(" ");
                }
                forWrite.Append(trimEndUserData);
            }

            return forWrite.ToString();
        }

        /// <summary>
        /// Returns false when either range would run past its array, rather than comparing a
        /// partial range.
        /// </summary>
        private static bool AreArraysEqual(byte[] ar1, int index1, byte[] ar2, int index2, int count)
        {
            if (index1 + count > ar1.Length || index2 + count > ar2.Length)
            {
                return false;
            }

            for (var i = 0; i < count; ++i)
            {
                if (ar1[index1 + i] != ar2[index2 + i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Left-pads with spaces up to expectedLength. Longer strings are returned as they are.
        /// </summary>
        private static string MakePaddedString(string val, int expectedLength)
        {
            var sb = new StringBuilder(val);
            while (sb.Length < expectedLength)
            {
                sb.Insert(0, " ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Accepts text only if it contains "{:" followed by "}", and the first "Pid" token inside
        /// them, matched case-insensitively, is followed by a hex value with bits 0x20, 0x8 and 0x1
        /// all set.
        /// </summary>
        internal bool VerifySysCheckMicFromUserData(string userData)
        {
            if (string.IsNullOrEmpty(userData))
            {
                return false;
            }

            var sysCheckCommandStart = userData.IndexOf(cmdStart, StringComparison.InvariantCultureIgnoreCase);
            var sysCheckCommandEnd = userData.IndexOf(cmdEnd, sysCheckCommandStart + 1, StringComparison.InvariantCultureIgnoreCase);
            if (sysCheckCommandStart < 0 || sysCheckCommandEnd < 0)
            {
                return false;
            }
            var commands = userData.Substring(sysCheckCommandStart + cmdStart.Length, sysCheckCommandEnd - (sysCheckCommandStart + cmdStart.Length));
            if (string.IsNullOrEmpty(commands))
            {
                return false;
            }

            var parts = commands.Split(' ');
            for (var i = 0; i < parts.Length; ++i)
            {
                // Lowercase "pid" also matches here, but its following field is blank, so TryParse
                // fails and false is returned.
                if (parts[i].Equals(PidResponse, StringComparison.InvariantCultureIgnoreCase) && i + 1 < parts.Length)
                {
                    // Hex parsing allows surrounding whitespace. For example, " 3F" parses to 63,
                    // which sets all three required bits.
                    if (!int.TryParse(FindNextStringPart(parts, ref i), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var flags))
                    {
                        return false;
                    }
                    var isAf150 = (flags & 0x20) != 0;
                    var isFreq = (flags & 0x8) != 0;
                    var isLevel = (flags & 0x1) != 0;
                    return isLevel && isFreq && isAf150;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves p past the current token to the next non-empty one and leaves p there. Each empty
        /// token on the way, from repeated spaces, adds one space to the front of the result. For
        /// example, ["RL", "", "94"] from p = 0 gives " 94" with p = 2. If no non-empty token is
        /// left, it returns only spaces with p equal to parts.Length.
        /// </summary>
        private static string FindNextStringPart(string[] parts, ref int p)
        {
            var bld = new StringBuilder();
            ++p;
            while (p < parts.Length)
            {
                if (string.IsNullOrEmpty(parts[p]))
                {
                    bld.Append(" ");
                }
                else
                {
                    bld.Append(parts[p]);
                    return bld.ToString();
                }
                ++p;
            }
            return bld.ToString();
        }

        /// <summary>
        /// Reads the current block, collects its values, overlays the values from cmd, rebuilds the
        /// block in a fixed order, and writes it back. Throws if the mic fails verification or the
        /// write fails.
        /// </summary>
        private void RunSysCheckCommand(int familyCode, string cmd, bool preserveEnvValues, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            var (SysCheckData, SysCheckSelectorByteIndex, SysCheckSelectorBitIndex, SysCheckUserData) = ReadUserData(familyCode, false, takeTeds, runTeds);
            if (!VerifySysCheckMicFromUserData(SysCheckData))
            {
                throw new Exception(TedsUtils.SysCheckMicNotFound);
            }
            var refEnv = string.Empty;
            var refLevel = string.Empty;
            var refFreq = DefaultFreq;
            var refTemp = string.Empty;
            var refPressure = string.Empty;
            var tc1 = string.Empty;
            var tc2 = string.Empty;
            var pid = string.Empty;
            // Tags are matched against the whole text, including any words outside the block. RL,
            // RT, RF, RP and Env must match case exactly, while Pid, Tc and Tc2 match in any case.
            var all = SysCheckData.Split(' ');
            for (int i = 0; i < all.Length; ++i)
            {
                switch (all[i])
                {
                    case RL:
                        refLevel = FindNextStringPart(all, ref i);
                        break;

                    case RT:
                        refTemp = FindNextStringPart(all, ref i);
                        break;

                    case RF:
                        refFreq = FindNextStringPart(all, ref i);
                        break;

                    case RP:
                        refPressure = FindNextStringPart(all, ref i);
                        break;

                    case EnvResponse:
                        if (!preserveEnvValues) { break; }
                        // Keeps the Env tag and its three readings as one string, appended just
                        // before the closing marker.
                        refEnv= $" {all[i]} {FindNextStringPart(all, ref i)} {FindNextStringPart(all, ref i)} {FindNextStringPart(all, ref i)}";
                        break;

                    default:
                        if (all[i].Equals(PidResponse, StringComparison.InvariantCultureIgnoreCase))
                        {
                            pid = FindNextStringPart(all, ref i);
                        }
                        else if (all[i].Equals(TC1, StringComparison.InvariantCultureIgnoreCase))
                        {
                            tc1 = FindNextStringPart(all, ref i);
                        }
                        else if (all[i].Equals(TC2, StringComparison.InvariantCultureIgnoreCase))
                        {
                            tc2 = FindNextStringPart(all, ref i);
                        }
                        break;

                }
            }

            var forWrite = new StringBuilder(cmdStart);
            var otherCommands = new StringBuilder();
            // Tokens from cmd replace the stored reference values. Any other token, including the
            // empty tokens from leading spaces, goes to otherCommands with a space in front. For
            // example, " r5 g10" becomes "  r5 g10".
            var newParts = cmd.Split(' ');
            for (int i = 0; i < newParts.Length; ++i)
            {
                switch (newParts[i])
                {
                    case RL:
                        refLevel = FindNextStringPart(newParts, ref i);
                        break;
                    case RT:
                        refTemp = FindNextStringPart(newParts, ref i);
                        break;
                    case RF:
                        refFreq = FindNextStringPart(newParts, ref i);
                        break;
                    case RP:
                        refPressure = FindNextStringPart(newParts, ref i);
                        break;
                    case TC1:
                        tc1 = FindNextStringPart(newParts, ref i);
                        break;
                    case TC2:
                        tc2 = FindNextStringPart(newParts, ref i);
                        break;
                    default:
                        otherCommands.AppendFormat(" {0}", newParts[i]);
                        break;
                }
            }

            // build final sysCheck cmd string for writing.
            if (!string.IsNullOrEmpty(pid) && pid.Length == PidLength)
            {
                // A stored pid is reused only if it is exactly six characters. Otherwise the blank
                // "pid" placeholder is written again.
                forWrite.Append(" " + PidResponse + " " + pid);
            }
            else
            {
                forWrite.Append(" " + PidCommand + " " + NumSpaces(PidLength));
            }

            if (!string.IsNullOrEmpty(refFreq))
            {
                forWrite.Append(" " + RF + " " + refFreq);
            }

            if (!string.IsNullOrEmpty(refLevel))
            {
                forWrite.Append(" " + RL + " " + refLevel);
            }

            if (!string.IsNullOrEmpty(refTemp))
            {
                forWrite.Append(" " + RT + " " + refTemp);
            }

            if (!string.IsNullOrEmpty(refPressure))
            {
                forWrite.Append(" " + RP + " " + refPressure);
            }

            if (!string.IsNullOrEmpty(tc1))
            {
                forWrite.Append(" " + TC1 + " " + tc1);
            }

            if (!string.IsNullOrEmpty(tc2))
            {
                forWrite.Append(" " + TC2 + " " + tc2);
            }

            // A single-token cmd, such as an empty one, is appended as it is. For example, "RL
            // 94.00" has two tokens, updates only refLevel and adds no other text.
            if (newParts.Length < 2)
            {
                forWrite.Append(cmd);
            }
            else if (otherCommands.Length > 0)
            {
                forWrite.Append(otherCommands);
            }

            if (!string.IsNullOrEmpty(refEnv))
            {
                forWrite.Append(refEnv);
            }
            forWrite.Append($" {cmdEnd}");
            // The selector indices come from the same ReadUserData call, so the new text starts
            // exactly where the old text began.
            if (!WriteUserData(familyCode, SysCheckSelectorByteIndex, SysCheckSelectorBitIndex, CombineSysCheckCommandWithActualUserData(SysCheckData, forWrite.ToString()), takeTeds, runTeds))
            {
                throw new Exception(TedsUtils.SysCheckCommandError);
            }
        }

        /// <summary>
        /// Sends an optional "f" frequency and "env" followed by 14 spaces. Old Env readings are
        /// dropped because preserveEnvValues is false.
        /// </summary>
        public void SysCheckStartReadEnv(int familyCode, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds, int sineFreq)
        {
            var refCmd = new StringBuilder();
            if (sineFreq > 0)
            {
                refCmd.Append($" f {sineFreq}");
            }

            refCmd.Append(" " + EnvCommand);
            for (var i = 0; i < 14; ++i)
            {
                refCmd.Append(" ");
            }
            RunSysCheckCommand(familyCode, refCmd.ToString(), false, takeTeds, runTeds);
        }

        /// <summary>
        /// Finds the first token equal to refType, ignoring case, and parses the next non-empty
        /// token. Returns NaN when the tag is the last token. Throws only when the tag is missing
        /// and throwException is set.
        /// </summary>
        private static double ParseRefValue(string userData, string refType, bool throwException)
        {
            var parts = userData.Split(' ');
            var index = -1;
            for (int i = 0; i < parts.Length; ++i)
            {
                if (parts[i].Equals(refType, StringComparison.InvariantCultureIgnoreCase))
                {
                    index = i;
                    break;
                }
            }

            if (index == -1 & throwException)
            {
                throw new Exception(string.Format(TedsUtils.SysCheckMissingValueError, refType));
            }
            if (index < parts.Length - 1)
            {
                return ParseOrNan(FindNextStringPart(parts, ref index));
            }
            return double.NaN;
        }

        private static double ParseOrNan(string dbl)
        {
            // NumberStyles.Float accepts the leading spaces that FindNextStringPart adds, so " 94"
            // parses to 94. Unparsable text gives NaN.
            return !double.TryParse(dbl, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var result)
                ? double.NaN
                : result;
        }


        /// <summary>
        /// Read sys check mic cached environment values
        /// </summary>
        /// <param name="familyCode"></param>
        /// <param name="takeTeds"></param>
        /// <param name="runTeds"></param>
        /// <returns></returns>
        public SysCheckEnvValues SysCheckGetEnvValues(int familyCode, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            // Tc and Tc2 are required and throw if absent. The three tokens after the first exact
            // "Env" are parsed, in the order they follow it, as the readings.
            var userData = ReadUserData(familyCode, false, takeTeds, runTeds);
            if (!VerifySysCheckMicFromUserData(userData.SysCheckData))
            {
                throw new Exception(TedsUtils.SysCheckMicNotFound);
            }

            // A substring test that guards the loop below. If no token is exactly "Env", the
            // method still throws after the loop.
            if (!userData.SysCheckData.Contains(EnvResponse))
            {
                throw new Exception(TedsUtils.SysCheckCommandError);
            }

            var refT1 = ParseRefValue(userData.SysCheckData, TC1, true);
            var refT2 = ParseRefValue(userData.SysCheckData, TC2, true);

            var parts = userData.SysCheckData.Split(' ');

            // Optional parameters, return NaN if not found
            var refT = ParseRefValue(userData.SysCheckData, RT, false);
            var refF = ParseRefValue(userData.SysCheckData, RF, false);
            var refL = ParseRefValue(userData.SysCheckData, RL, false);
            var refP = ParseRefValue(userData.SysCheckData, RP, false);

            for (var i = 0; i < parts.Length; ++i)
            {
                if (parts[i] == EnvResponse)
                {
                    return new SysCheckEnvValues(
                        ParseOrNan(FindNextStringPart(parts, ref i)),
                        ParseOrNan(FindNextStringPart(parts, ref i)),
                        ParseOrNan(FindNextStringPart(parts, ref i)),
                        refL,
                        refT,
                        refP,
                        refF,
                        refT1,
                        refT2);
                }
            }

            throw new Exception(TedsUtils.SysCheckCommandError);
        }

        public SysCheckEnvValues SysCheckReadEnv(int familyCode, Action startTeds, Action stopTeds, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds, int sineFreq)
        {
            // The order matters: write the env request, stop, wait 3 seconds, start, then read the
            // values back.
            SysCheckStartReadEnv(familyCode, takeTeds, runTeds, sineFreq);

            stopTeds();

            Thread.Sleep(3000);

            startTeds();

            return SysCheckGetEnvValues(familyCode, takeTeds, runTeds);
        }

        public void SysCheckEnableLed(int familyCode, int redTime, int greenTime, int blueTime, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            var refCmd = new StringBuilder();
            if (redTime > 0)
            {
                // Each time is capped at 600, so 900 becomes " r600". Zero or negative times leave
                // that colour out.
                refCmd.AppendFormat(" r{0}", Math.Min(redTime, 600));
            }

            if (greenTime > 0)
            {
                refCmd.AppendFormat(" g{0}", Math.Min(greenTime, 600));
            }

            if (blueTime > 0)
            {
                refCmd.AppendFormat(" b{0}", Math.Min(blueTime, 600));
            }
            RunSysCheckCommand(familyCode, refCmd.ToString(), true, takeTeds, runTeds);
        }

        public void SysCheckSetRefValue(int familyCode, string refType, string refValue, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            // The tag and value form one "tag value" pair. RunSysCheckCommand stores it if the tag
            // is a known reference and otherwise adds it as an extra command.
            RunSysCheckCommand(familyCode, refType + " " + refValue, true, takeTeds, runTeds);
        }

        public void SysCheckSetRefValues(int familyCode, IEnumerable<(string refType, string refValue)> refValues, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            var refCmd = new StringBuilder();
            foreach (var refValue in refValues)
            {
                // Pairs are joined by single spaces. For example, RL 94.00 and RF 1000.00 give "RL
                // 94.00 RF 1000.00".
                if (refCmd.Length > 0)
                {
                    refCmd.Append(" ");
                }
                refCmd.Append(refValue.refType + " " + refValue.refValue);
            }

            RunSysCheckCommand(familyCode, refCmd.ToString(), true, takeTeds, runTeds);
        }

        public void SysCheckSetRefValues(double refLevel, double refFreq, double refTemp, int refPressure, int familyCode, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            // Level is always sent, formatted with two decimals in the invariant culture, so 94
            // becomes "94.00". Frequency, temperature and pressure are sent only when above zero,
            // and pressure is sent as an integer.
            var refCmd = new List<(string refType, string refValue)>
            {
                (RL, refLevel.ToString("F2", CultureInfo.InvariantCulture))
            };
            if (refFreq > 0)
            {
                refCmd.Add((RF, refFreq.ToString("F2", CultureInfo.InvariantCulture)));
            }

            if (refTemp > 0)
            {
                refCmd.Add((RT, refTemp.ToString("F2", CultureInfo.InvariantCulture)));
            }

            if (refPressure > 0)
            {
                refCmd.Add((RP, refPressure.ToString()));
            }

            SysCheckSetRefValues(familyCode, refCmd, takeTeds, runTeds);
        }

        public string SysCheckGetRefValue(int familyCode, string refType, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            var (SysCheckData, SysCheckSelectorByteIndex, SysCheckSelectorBitIndex, SysCheckUserData) = ReadUserData(familyCode, false, takeTeds, runTeds);
            if (!VerifySysCheckMicFromUserData(SysCheckData))
            {
                throw new Exception(TedsUtils.SysCheckMicNotFound);
            }
            var parts = SysCheckData.Split(' ');
            for (var i = 0; i < parts.Length; ++i)
            {
                // Returns the token after the first tag that matches in any case, with any spaces
                // FindNextStringPart puts in front. Returns an empty string when the tag is
                // absent.
                if (parts[i].Equals(refType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return FindNextStringPart(parts, ref i);
                }
            }
            return string.Empty;
        }

        public void SysCheckEnableGen(int familyCode, bool enabled, int freq, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            // When disabled, an empty command is sent, which rewrites the block without any "f"
            // command.
            var refCmd = enabled ? $" f {freq}" : string.Empty;
            RunSysCheckCommand(familyCode, refCmd, true, takeTeds, runTeds);
        }

        private byte[] SendReadBytesCommand(byte numBytes, Func<TedsDataEventArgs> takeTeds, Action<byte[]> runTeds)
        {
            // Asks for numBytes reply bytes. Returns the reply data, or null on a failed status.
            var cmd = new[] { (byte)'R', numBytes };
            runTeds(cmd);
            var tdd = takeTeds();
            if (tdd.Status != TedsDataEventArgs.RunStatus.Success)
            {
                return null;
            }
            return tdd.Data;
        }

        public object[,] GetTabularData()
        {
            // Checks whether anything has run before checking validity, so a new instance reports
            // "Not Measured" rather than "Not Found".
            if (_tedsData.Status == TedsDataEventArgs.RunStatus.NotRun)
            {
                return new object[,] { { "Microphone", "Not Measured" } };
            }

            if (!IsValid)
            {
                return new object[,] { { "Microphone", "Not Found" } };
            }

            var data = BasicData.GetTabularData();

            return data;
        }
    }
}
