// Stand-in for the USB driver link to a MicPower module (AuxMicPowSupplyVolks), simulating the module and the DS2431
// TEDS memories of the microphones on its inputs from the module's file (key=value lines, see stubs/devices).
// The file is read again for each command, and every change of EEPROM or TEDS memory is written back to it at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DalleVex.Om.PpcLib.Modules
{
    public class AuxMicPowSupplyVolks : IDisposable
    {
        private const byte RunTeds = 0x1C;
        private const byte RunTedsReply = 28;
        private const byte SetTedsRelays = 0xA2;
        private const byte ScanTeds = 0xA3;
        private const byte ScanTedsReply = 35;
        private const byte SetDisplays = 0x25;
        private const byte ReadCalJumper = 0xA8;
        private const byte SetChList = 0xB0;
        private const byte ChList = 0xAD;
        private const byte ReadVariant = 0x99;
        private const byte SetSerialNumber = 0x20;
        private const byte Acknowledge = 0xAC;

        private const byte Ds2431Family = 45;
        private const int MemorySize = 128;
        private const int PageSize = 32;
        private const int StreamBits = 4 * 31 * 8;
        private const int EepromSize = 32;
        private static readonly string EnvCommand = "env" + new string(' ', 14);
        private static readonly int[] InputsPerVariant = { 1, 4, 1, 4, 2, 2 };

        private readonly string _path;
        private bool _connected;
        private string[] _lines;
        private byte _replyId;
        private byte[] _reply;
        private int _tedsInput;

        // the 1-Wire transaction that is open, and the DS2431 scratchpad
        private readonly List<byte> _output = new List<byte>();
        private int _readPos;
        private byte _fill = 0xFF;
        private int _scratchAddress;
        private byte _scratchEs;
        private readonly byte[] _scratch = new byte[8];

        public AuxMicPowSupplyVolks(int productId, string descriptor)
        {
            _path = descriptor;
        }

        public bool IsHardwarePresent => _connected && File.Exists(_path);

        public void Connect()
        {
            if (!File.Exists(_path))
            {
                throw new IOException("No module at " + _path);
            }
            _connected = true;
        }

        public void Dispose()
        {
            _connected = false;
        }

        public Version QueryModuleVersionDetails()
        {
            Load();
            return new Version(Value("version"));
        }

        public string QueryModuleSignature()
        {
            Load();
            return Value("signature");
        }

        public byte[] ReadEeprom()
        {
            Load();
            return FromHex(Value("eeprom"), EepromSize, "eeprom");
        }

        public void WriteEeprom(byte[] data)
        {
            if (data == null || data.Length != EepromSize)
            {
                throw new ArgumentException("The EEPROM takes " + EepromSize + " bytes.", nameof(data));
            }
            Load();
            SetValue("eeprom", ToHex(data));
        }

        public void SendVbCmd(byte commandId, byte[] data)
        {
            _reply = null;
            Load();
            switch (commandId)
            {
                case ReadVariant:
                    Reply(ReadVariant, byte.Parse(Value("variant"), CultureInfo.InvariantCulture));
                    break;
                case SetChList:
                    Reply(ChList, data.ToArray());
                    break;
                case SetDisplays:
                case SetSerialNumber:
                    Reply(Acknowledge, 0);
                    break;
                case ReadCalJumper:
                    Reply(ReadCalJumper, 0);
                    break;
                case SetTedsRelays:
                    Reply(Acknowledge, SwitchTedsRelay(data[0]) ? (byte)0 : (byte)1);
                    break;
                case ScanTeds:
                    Reply(ScanTedsReply, Memory(_tedsInput) != null ? new byte[] { 0, Ds2431Family } : new byte[] { 1, 0 });
                    break;
                case RunTeds:
                    Reply(RunTedsReply, RunScript(data));
                    break;
                default:
                    throw new NotSupportedException(string.Format("Command 0x{0:X2} is not simulated.", commandId));
            }
        }

        public byte[] ReceiveVbReply(string name, byte replyId)
        {
            var reply = _reply;
            _reply = null;
            if (reply == null)
            {
                throw new InvalidOperationException("No reply " + name);
            }
            if (_replyId != replyId)
            {
                throw new InvalidOperationException(string.Format("Reply 0x{0:X2} {1} expected, got 0x{2:X2}.", replyId, name, _replyId));
            }
            return reply;
        }

        private void Reply(byte replyId, params byte[] payload)
        {
            _replyId = replyId;
            _reply = payload;
        }

        private bool SwitchTedsRelay(byte input)
        {
            var variant = byte.Parse(Value("variant"), CultureInfo.InvariantCulture);
            if (variant >= InputsPerVariant.Length || input > InputsPerVariant[variant])
            {
                return false;
            }
            if (_tedsInput != 0 && _tedsInput != input)
            {
                RunSysCheckUserData(_tedsInput);
            }
            _tedsInput = input;
            _output.Clear();
            _fill = 0xFF;
            _scratchAddress = 0;
            _scratchEs = 0;
            return true;
        }

        // A SysCheck microphone (maker 24, model 246) powered again answers "env" + 14 spaces with its sensor values.
        private void RunSysCheckUserData(int input)
        {
            var memory = Memory(input);
            if (memory == null || GetBits(memory, 0, 14) != 24 || GetBits(memory, 14, 15) != 246)
            {
                return;
            }
            var env = Value("environment").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            var answer = string.Format(CultureInfo.InvariantCulture, "Env {0:F2} {1:F0} {2:F0}", env[0], env[1], env[2])
                .PadRight(EnvCommand.Length).Substring(0, EnvCommand.Length);
            var changed = false;
            for (var align = 0; align < 7; ++align)
            {
                var text = new string(Enumerable.Range(0, (StreamBits - align) / 7).Select(i => (char)GetBits(memory, align + 7 * i, 7)).ToArray());
                for (var at = text.IndexOf(EnvCommand, StringComparison.Ordinal); at >= 0; at = text.IndexOf(EnvCommand, at + 1, StringComparison.Ordinal))
                {
                    for (var i = 0; i < answer.Length; ++i)
                    {
                        SetBits(memory, align + 7 * (at + i), 7, answer[i]);
                    }
                    changed = true;
                }
            }
            if (changed)
            {
                for (var page = 0; page < MemorySize; page += PageSize)
                {
                    memory[page] = (byte)-memory.Skip(page + 1).Take(PageSize - 1).Sum(b => b);
                }
                SetValue("input" + input, ToHex(memory));
            }
        }

        // 'S','W',n,<n bytes> starts a 1-Wire transaction with those bytes; 'R',n reads n bytes of the open one.
        private byte[] RunScript(byte[] script)
        {
            if (Memory(_tedsInput) == null)
            {
                return new byte[] { 1 };
            }
            var result = new List<byte> { 0 };
            var i = 0;
            while (i < script.Length)
            {
                if (script[i] == 'S' && i + 2 < script.Length && script[i + 1] == 'W')
                {
                    var written = script.Skip(i + 3).Take(script[i + 2]).ToArray();
                    i += 3 + script[i + 2];
                    StartTransaction(written);
                }
                else if (script[i] == 'R' && i + 1 < script.Length)
                {
                    for (var n = 0; n < script[i + 1]; ++n)
                    {
                        result.Add(_readPos < _output.Count ? _output[_readPos++] : _fill);
                    }
                    i += 2;
                }
                else
                {
                    return new byte[] { 1 };
                }
            }
            return result.ToArray();
        }

        private void StartTransaction(byte[] written)
        {
            _output.Clear();
            _readPos = 0;
            _fill = 0xFF;
            if (written.Length == 0 || (written[0] != 0xAA && written.Length < 3))
            {
                return;
            }
            var memory = Memory(_tedsInput);
            var address = written[0] != 0xAA ? written[1] | written[2] << 8 : 0;
            switch (written[0])
            {
                case 0xF0: // read memory: data to the end of the registers (read as 0), then 0xFF
                    for (var a = address; a < 0x90; ++a)
                    {
                        _output.Add(a < MemorySize ? memory[a] : (byte)0);
                    }
                    break;
                case 0x0F: // write scratchpad up to the end of the row, then the inverted CRC-16
                    var offset = address & 7;
                    var count = Math.Min(written.Length - 3, 8 - offset);
                    Array.Copy(written, 3, _scratch, offset, count);
                    _scratchAddress = address;
                    _scratchEs = (byte)Math.Max(offset + count - 1, 0);
                    if (offset + count == 8)
                    {
                        AddCrc(written.Take(3 + count));
                    }
                    break;
                case 0xAA: // read scratchpad: TA1, TA2, E/S, the data, the inverted CRC-16
                    _output.Add((byte)_scratchAddress);
                    _output.Add((byte)(_scratchAddress >> 8));
                    _output.Add(_scratchEs);
                    for (var a = _scratchAddress & 7; a <= (_scratchEs & 7); ++a)
                    {
                        _output.Add(_scratch[a]);
                    }
                    AddCrc(new byte[] { 0xAA }.Concat(_output));
                    break;
                case 0x55: // copy scratchpad: a whole row whose TA and E/S match, then 0xAA
                    if (written.Length >= 4 && address == _scratchAddress && written[3] == _scratchEs
                        && (address & 7) == 0 && _scratchEs == 7 && address < MemorySize)
                    {
                        Array.Copy(_scratch, 0, memory, address, 8);
                        SetValue("input" + _tedsInput, ToHex(memory));
                        _scratchEs |= 0x80;
                        _fill = 0xAA;
                    }
                    break;
            }
        }

        // CRC-16 x^16+x^15+x^2+1 (reflected 0xA001, initial 0), sent inverted, low byte first
        private void AddCrc(IEnumerable<byte> bytes)
        {
            var crc = 0;
            foreach (var b in bytes.ToArray())
            {
                crc ^= b;
                for (var bit = 0; bit < 8; ++bit)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            _output.Add((byte)~crc);
            _output.Add((byte)(~crc >> 8));
        }

        // bit n of the TEDS stream: bytes 1-31 of each page, each from bit 0 up
        private static int BitAddress(int n)
        {
            return n / 248 * PageSize + 1 + n % 248 / 8;
        }

        private static int GetBits(byte[] memory, int start, int count)
        {
            var value = 0;
            for (var i = 0; i < count; ++i)
            {
                var n = start + i;
                value |= (memory[BitAddress(n)] >> (n % 8) & 1) << i;
            }
            return value;
        }

        private static void SetBits(byte[] memory, int start, int count, int value)
        {
            for (var i = 0; i < count; ++i)
            {
                var n = start + i;
                var mask = 1 << (n % 8);
                memory[BitAddress(n)] = (byte)((value >> i & 1) != 0 ? memory[BitAddress(n)] | mask : memory[BitAddress(n)] & ~mask);
            }
        }

        private byte[] Memory(int input)
        {
            var hex = input > 0 ? Value("input" + input, false) : null;
            return hex == null ? null : FromHex(hex, MemorySize, "input" + input);
        }

        private void Load()
        {
            if (!_connected)
            {
                throw new InvalidOperationException("The module is not connected.");
            }
            if (!File.Exists(_path))
            {
                throw new IOException("The module is gone: " + _path);
            }
            _lines = File.ReadAllLines(_path);
        }

        private int FindLine(string key)
        {
            return Array.FindIndex(_lines, l => !l.TrimStart().StartsWith("#") && l.TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
        }

        private string Value(string key, bool required = true)
        {
            var index = FindLine(key);
            if (index < 0 && required)
            {
                throw new InvalidDataException(string.Format("{0} has no {1}= line.", _path, key));
            }
            return index < 0 ? null : _lines[index].Substring(_lines[index].IndexOf('=') + 1).Trim();
        }

        private void SetValue(string key, string value)
        {
            var index = FindLine(key);
            var lines = _lines.ToList();
            if (index < 0)
            {
                lines.Add(key + "=" + value);
            }
            else
            {
                lines[index] = key + "=" + value;
            }
            if (!File.Exists(_path))
            {
                throw new IOException("The module is gone: " + _path);
            }
            File.WriteAllLines(_path, lines);
            _lines = lines.ToArray();
        }

        private byte[] FromHex(string hex, int size, string key)
        {
            if (hex.Length != 2 * size)
            {
                throw new InvalidDataException(string.Format("{0}: {1}= must hold {2} bytes.", _path, key, size));
            }
            return Enumerable.Range(0, size).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
