/*
 * Drives one power supply module over its transport object. The constructor connects, reads the
 * version and signature, then reads the hardware variant on a background worker and signals
 * DevInitComplete when that ends. The variant sets how many display positions SetDisplay fills and
 * which text Description gives. Callers then assign channel numbers with SetChList, show them with
 * SetDisplay, and run TEDS work through send/receive method pairs, which clear IsHardwarePresent
 * on a failed reply or an exception. EEPROM data is read and written through the adjustment
 * object, and writes go ahead only when the calibration jumper reply allows it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace DalleVex.Om.PpcLib.Modules
{
    // ReSharper disable once InconsistentNaming
    // ReSharper disable once IdentifierTypo
    internal class MicPowerSupplyModule
    {
        /// <summary>
        /// Command bytes passed to SendVbCmd; after each command, the caller awaits the matching
        /// VbReplyId with ReceiveVbReply.
        /// </summary>
        private enum VbCommandId : byte
        {
            RunTeds = 0x1C,
            SetTedsRelays = 0xA2,
            ScanTeds = 0xA3,
            SetDisplays = 0x25,
            ReadCalJumper = 0xA8,
            ReadChList = 0xA9,
            SetChList = 0xB0,
            ReadVariant = 0x99,
            ReadStatus = 0xA4,
            SetSerialNumber = 0x20,
            RequestFamily = 128,
            RequestIdentity = 130,
            RequestSoftwareVersion = 136
        }

        /// <summary>
        /// Reply identifiers that ReceiveVbReply waits for; SetDisplays, SetTedsRelays and
        /// SetSerialNumber are all answered with Acknowledge, whose first byte is 0 on success.
        /// </summary>
        private enum VbReplyId : byte
        {
            RunTeds_Reply = 28,
            ScanTeds_Reply = 35,
            ReadCalJumper_Reply = 0xA8,
            Acknowledge = 0xAC,
            ChList = 0xAD,
            ReadVariant_Reply = 0x99,
            ReadStatus_Reply = 0xA4,
            RequestFamily_Reply = 1,
            RequestIdentity_Reply = 3,
            RequestSoftwareVersion_Reply = 9
        }
        /// <summary>
        /// Transport to the module; every command and reply in this class goes through it, and
        /// Shutdown disposes it.
        /// </summary>
        private readonly AuxMicPowSupplyVolks _micPwrSupplyVolks;
        /// <summary>
        /// EEPROM-backed fields read by Detail and GetEepromData and written by SetEepromData and
        /// ClearEepromData.
        /// </summary>
        private MicPowerSupplyModuleAdjustment _moduleAdjustment;
        private StandardEeprom _eeprom;
        /// <summary>
        /// Set only by GetCalJumper; true when the jumper reply's first byte is 0, and it gates
        /// EEPROM writes and clears.
        /// </summary>
        private bool _canSave;
        private volatile bool _authenticated = true;
        private readonly string _signature;
        private readonly Version _version;
        /// <summary>
        /// Number of display positions to fill, two per channel: 2, 4 or 8 by variant; it stays 0
        /// for a variant not in the switch, so SetDisplay then sends nothing.
        /// </summary>
        private byte _maxDisplay;
        /// <summary>
        /// Display patterns indexed by a single decimal digit taken from a channel number in
        /// SetDisplay.
        /// </summary>
        private readonly byte[] _displayValue = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F, 0x77, 0x7C, 0x39, 0x5E, 0x79, 0x71 };

        /// <summary>
        /// Version and signature are queried synchronously, but the variant is read on a background
        /// worker, so callers must wait on DevInitComplete before relying on Variant,
        /// IsHardwarePresent or SetDisplay.
        /// </summary>
        public MicPowerSupplyModule(string devId, int productId, string descriptor)
        {
            _canSave = false;
            _micPwrSupplyVolks = new AuxMicPowSupplyVolks(productId, descriptor);
            _micPwrSupplyVolks.Connect();
            _eeprom = new StandardEeprom(_micPwrSupplyVolks, false);
            _moduleAdjustment = new MicPowerSupplyModuleAdjustment(_eeprom, true);
            _version = _micPwrSupplyVolks.QueryModuleVersionDetails();
            _signature = _micPwrSupplyVolks.QueryModuleSignature();
            _moduleAdjustment.MicPowerDevId = devId;

            // Created before the worker starts, so BgwRunWorkerCompleted always has an event to
            // set.
            DevInitComplete = new AutoResetEvent(false);

            var bgw = new BackgroundWorker();
            bgw.DoWork += BgwDoWork;
            bgw.RunWorkerCompleted += BgwRunWorkerCompleted;
            bgw.RunWorkerAsync();
        }

        public PowerSupplyVariant Variant { get; private set; }
        public byte[] ChIdList { get; private set; }
        /// <summary>
        /// Expects ChIdList to have been assigned by SetChList or SetChannelId first.
        /// </summary>
        public bool ContainsChannel(byte channel)
        {
            return ChIdList.Contains(channel);
        }

        /// <summary>
        /// Built fresh on each read; it calls Description, so it throws for a variant Description
        /// does not know.
        /// </summary>
        public ModuleDetail Detail
        {
            get
            {
                return new ModuleDetail(Description,
                                        _moduleAdjustment.ID,
                                        _moduleAdjustment.MicPowerSerialNumber,
                                        _moduleAdjustment.MicPowerSupplyHardwareRev,
                                        _version,
                                        _moduleAdjustment.MicPowerManufactureDate,
                                        _moduleAdjustment.MicPowerAdjDate,
                                        _moduleAdjustment.FactoryAdjusted,
                                        _moduleAdjustment.MicPowerCalTechInitials,
                                        _moduleAdjustment.IsCrcGood,
                                        _signature,
                                        _moduleAdjustment.ErrorMsg);
            }
        }
        /// <summary>
        /// Runs on the worker thread: sends ReadVariant with a one-byte zero payload, takes the
        /// first reply byte as the variant and sets _maxDisplay from it. IsHardwarePresent becomes
        /// true only if this succeeds, false on any exception, and stays false if the transport
        /// reports no hardware.
        /// </summary>
        private void BgwDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (_micPwrSupplyVolks.IsHardwarePresent)
                {
                    _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.ReadVariant, new byte[1]);
                    var reply = _micPwrSupplyVolks.ReceiveVbReply("", (byte)VbReplyId.ReadVariant_Reply);
                    Variant = (PowerSupplyVariant)reply[0];
                    switch (Variant)
                    {
                        case PowerSupplyVariant.Bnc1X:
                        case PowerSupplyVariant.Lemo1X:
                            _maxDisplay = 0x02;
                            break;
                        case PowerSupplyVariant.Lemo2X:
                        case PowerSupplyVariant.Bnc2X:
                            _maxDisplay = 0x04;
                            break;
                        case PowerSupplyVariant.Bnc4X:
                        case PowerSupplyVariant.Lemo4X:
                            _maxDisplay = 0x08;
                            break;
                    }
                    IsHardwarePresent = true;
                }
            }
            catch
            {
                IsHardwarePresent = false;
            }
        }

        public AutoResetEvent DevInitComplete { get; }

        public bool IsHardwarePresent { get; private set; }

        /// <summary>
        /// Runs whether DoWork succeeded or threw, so DevInitComplete is set once per construction;
        /// it then unhooks and disposes the worker.
        /// </summary>
        private void BgwRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DevInitComplete.Set();
            var bgw = (BackgroundWorker)sender;
            bgw.DoWork -= BgwDoWork;
            bgw.RunWorkerCompleted -= BgwRunWorkerCompleted;
            bgw.Dispose();
        }

        /// <summary>
        /// Sends the requested list and stores the list the module returns in its ChList reply, so
        /// ChIdList holds the module's answer rather than chId itself.
        /// </summary>
        public void SetChannelId(byte[] chId)
        {
            try
            {
                if (_micPwrSupplyVolks.IsHardwarePresent)
                {
                    _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.SetChList, chId);
                    ChIdList = _micPwrSupplyVolks.ReceiveVbReply("chId", (byte)VbReplyId.ChList);
                }
            }
            catch
            {
                IsHardwarePresent = false;
            }
        }

        /// <summary>
        /// Writes each channel number as two digits to consecutive display positions: for channel
        /// 12 at loop index 0, position 0 gets the pattern for 1 and position 1 the pattern for 2.
        /// With _maxDisplay 4 the loop runs for i = 0 and 2, reading ch[0] and ch[1].
        /// </summary>
        public void SetDisplay(byte[] ch)
        {

            if (_micPwrSupplyVolks.IsHardwarePresent)
            {
                for (var i = 0; i < _maxDisplay; i += 2)
                {
                    var first = ch[i / 2] / 10;
                    var second = ch[i / 2] % 10;
                    _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.SetDisplays, new[] { (byte)i, _displayValue[first] });
                    var reply = _micPwrSupplyVolks.ReceiveVbReply("", (byte)VbReplyId.Acknowledge);
                    // A nonzero acknowledge byte marks the module absent and skips the second
                    // digit; the loop still goes on to the next channel.
                    IsHardwarePresent = reply[0] == 0;
                    if (IsHardwarePresent)
                    {
                        _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.SetDisplays, new[] { (byte)(i + 1), _displayValue[second] });
                        reply = _micPwrSupplyVolks.ReceiveVbReply("", (byte)VbReplyId.Acknowledge);
                        IsHardwarePresent = reply[0] == 0;
                    }
                }
            }
        }

        public void TedsSetRelayOff()
        {
            try
            {
                // Both the transport's presence flag and this module's own flag must be true;
                // after one failure the TEDS methods send nothing until IsHardwarePresent is set
                // again.
                if (_micPwrSupplyVolks.IsHardwarePresent && IsHardwarePresent)
                {
                    // A single zero byte switches the TEDS relays off.
                    _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.SetTedsRelays, new byte[1]);
                    var reply = _micPwrSupplyVolks.ReceiveVbReply("", (byte)VbReplyId.Acknowledge);
                    if (reply[0] != 0)
                    {
                        IsHardwarePresent = false;
                    }
                }
            }
            catch
            {
                IsHardwarePresent = false;
            }
        }

        public void TedsSetRelayOn(byte channel)
        {
            try
            {
                if (_micPwrSupplyVolks.IsHardwarePresent && IsHardwarePresent)
                {
                    // The relay payload is the 1-based position of the channel in ChIdList: with
                    // ChIdList {5, 6}, channel 6 gives index 1 and byte 2. A channel not in the
                    // list gives -1 + 1 = 0, the same byte TedsSetRelayOff sends.
                    var chIndex = (byte)(Array.FindIndex(ChIdList, c => c == channel) + 1);
                    _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.SetTedsRelays, new[] { chIndex });
                    var reply = _micPwrSupplyVolks.ReceiveVbReply("", (byte)VbReplyId.Acknowledge);
                    if (reply[0] != 0)
                    {
                        IsHardwarePresent = false;
                    }
                }
            }
            catch
            {
                IsHardwarePresent = false;
            }
        }

        /// <summary>
        /// Sends only; the reply must be collected with TedsScanReply, which the list calls right
        /// after.
        /// </summary>
        public void TedsScan(int micCh)
        {
            try
            {
                if (_micPwrSupplyVolks.IsHardwarePresent && IsHardwarePresent)
                {
                    _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.ScanTeds, new[] { (byte)micCh });
                }
            }
            catch
            {
                IsHardwarePresent = false;
            }
        }

        /// <summary>
        /// Returns null when either presence flag is false or the receive throws.
        /// </summary>
        public byte[] TedsScanReply()
        {
            try
            {
                if (_micPwrSupplyVolks.IsHardwarePresent && IsHardwarePresent)
                {
                    return _micPwrSupplyVolks.ReceiveVbReply("", (byte)VbReplyId.ScanTeds_Reply);
                }
            }
            catch
            {
                IsHardwarePresent = false;
            }
            return null;
        }

        /// <summary>
        /// Sends data unchanged as the RunTeds payload; the reply is read separately by
        /// TedsRunReply.
        /// </summary>
        public void TedsRun(int channel, byte[] data)
        {
            try
            {
                if (_micPwrSupplyVolks.IsHardwarePresent && IsHardwarePresent)
                {
                    _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.RunTeds, data);
                }
            }
            catch
            {
                IsHardwarePresent = false;
            }
        }

        /// <summary>
        /// Unlike the other TEDS methods, this checks only the transport's presence flag; it
        /// returns null if that is false or the receive throws.
        /// </summary>
        public byte[] TedsRunReply()
        {
            try
            {
                if (_micPwrSupplyVolks.IsHardwarePresent)
                {
                    return _micPwrSupplyVolks.ReceiveVbReply("", (byte)VbReplyId.RunTeds_Reply);
                }
            }
            catch
            {
                IsHardwarePresent = false;
            }
            return null;
        }

        /// <summary>
        /// Disposes the transport and marks the module absent; the command methods are not meant to
        /// be used afterwards.
        /// </summary>
        public void Shutdown()
        {
            if (_authenticated)
            {
                _authenticated = false;
            }
            _micPwrSupplyVolks.Dispose();
            IsHardwarePresent = false;
        }

        /// <summary>
        /// Not wrapped in a try, so a failed receive propagates to SetEepromData or
        /// ClearEepromData.
        /// </summary>
        private void GetCalJumper()
        {
            if (_micPwrSupplyVolks != null)
            {
                _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.ReadCalJumper, new byte[1]);
                var reply = _micPwrSupplyVolks.ReceiveVbReply("status", (byte)VbReplyId.ReadCalJumper_Reply);
                _canSave = reply[0] == 0;
            }
        }

        /// <summary>
        /// Channel count per variant, 1, 2 or 4, with 1 for any other value; the list uses it to
        /// size each module's channel list.
        /// </summary>
        public byte GetChCount(PowerSupplyVariant mpsVariant)
        {
            switch (mpsVariant)
            {
                case PowerSupplyVariant.Bnc4X:
                case PowerSupplyVariant.Lemo4X:
                    return 0x04;
                case PowerSupplyVariant.Bnc1X:
                case PowerSupplyVariant.Lemo1X:
                    return 0x01;
                case PowerSupplyVariant.Lemo2X:
                case PowerSupplyVariant.Bnc2X:
                    return 0x02;
                default:
                    return 0x01;
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any variant not in the switch.
        /// </summary>
        public string Description
        {
            get
            {
                switch (Variant)
                {
                    case PowerSupplyVariant.Bnc4X:
                        return "Type 12BB 4-channel CCP Power Module with TEDS";
                    case PowerSupplyVariant.Bnc1X:
                        return "Type 12BA 1-channel CCP Power Module with TEDS";
                    case PowerSupplyVariant.Bnc2X:
                        return "Type 12BE 2-channel CCP Power Module with TEDS";
                    case PowerSupplyVariant.Lemo2X:
                        return "Type 12BF 2-channel LEMO Power Module with TEDS";
                    case PowerSupplyVariant.Lemo4X:
                        return "Type 12BD 4-channel LEMO Power Module with TEDS";
                    case PowerSupplyVariant.Lemo1X:
                        return "Type 12BC 1-channel LEMO Power Module with TEDS";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Stores the list as given without contacting the module; unlike SetChannelId, nothing is
        /// sent.
        /// </summary>
        public void SetChList(byte[] chList)
        {
            ChIdList = chList;
        }

        public string DevId => _moduleAdjustment.MicPowerDevId;

        public string SerialNumberString => _moduleAdjustment.MicPowerSerialNumber;

        /// <summary>
        /// Parses the serial number text as hexadecimal, so "0001A" gives 26; the list sorts
        /// modules by this value, and text that is not valid hex throws.
        /// </summary>
        public int SerialNumber => int.Parse(SerialNumberString, System.Globalization.NumberStyles.HexNumber);

        public MicPowerModuleEepromData GetEepromData()
        {
            return new MicPowerModuleEepromData

            {
                Id = _moduleAdjustment.ID,
                CalDate = _moduleAdjustment.MicPowerCalDate,
                SerialNumber = _moduleAdjustment.MicPowerSerialNumber,
                MfgDate = _moduleAdjustment.MicPowerManufactureDate,
                AdjDate = _moduleAdjustment.MicPowerAdjDate,
                TechInitials = _moduleAdjustment.MicPowerCalTechInitials,
                DevId = _moduleAdjustment.MicPowerDevId,
                Revision = _moduleAdjustment.MicPowerSupplyHardwareRev
            };
        }

        /// <summary>
        /// Accepts only non-null data whose serial number is exactly five characters, and only when
        /// the calibration jumper reply allows saving. The fields are saved to the EEPROM first,
        /// then the serial number is sent to the module as bytes, and the result is true only if
        /// that acknowledge byte is 0. An exception after the save sets ErrorString and returns
        /// false, with the EEPROM save already done.
        /// </summary>
        public bool SetEepromData(MicPowerModuleEepromData data)
        {
            if (data != null && data.SerialNumber.Length == 5)
            {
                GetCalJumper();
                if (_canSave)
                {
                    _moduleAdjustment.ID = data.Id;
                    _moduleAdjustment.MicPowerSerialNumber = data.SerialNumber;
                    _moduleAdjustment.MicPowerSupplyHardwareRev = data.Revision;
                    _moduleAdjustment.MicPowerCalDate = data.CalDate;
                    _moduleAdjustment.MicPowerManufactureDate = data.MfgDate;
                    _moduleAdjustment.MicPowerAdjDate = data.AdjDate;
                    _moduleAdjustment.MicPowerCalTechInitials = data.TechInitials;
                    _moduleAdjustment.Save();
                    try
                    {
                        var serialNumberBytes = ToByteArray(_moduleAdjustment.MicPowerSerialNumber);
                        _micPwrSupplyVolks.SendVbCmd((byte)VbCommandId.SetSerialNumber, serialNumberBytes);
                        return _micPwrSupplyVolks.ReceiveVbReply("", (byte)VbReplyId.Acknowledge)[0] == 0;
                    }
                    catch (Exception)
                    {
                        data.ErrorString = MicPowerModuleEepromData.Errors.CouldNotSetEepromData;
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the adjustment data only when GetCalJumper allows saving; otherwise nothing
        /// changes and no error is reported.
        /// </summary>
        public void ClearEepromData()
        {
            GetCalJumper();
            if (_canSave)
            {
                _moduleAdjustment.Clear();
            }
        }

        /// <summary>
        /// Casts each character's code unit to a byte, keeping its low 8 bits, one byte per
        /// character: "12A" gives 0x31, 0x32, 0x41.
        /// </summary>
        private byte[] ToByteArray(String str)
        {
            byte[] bytes = new byte[str.Length];
            for (int i = 0; i < str.Length; ++i)
            {
                bytes[i] = (byte)str[i];
            }
            return bytes;
        }
    }

}
