/*
 * Keeps the set of connected power supply modules and routes TEDS requests to the module that owns
 * a channel. A background thread waits on three events: the initial scan, and device insertion and
 * removal, which WMI handlers queue on stacks for the thread to drain. The initial scan opens
 * every present interface, sorts the modules by serial number and hands out consecutive channel
 * numbers. A module that reappears is kept only if its serial number was seen in the initial scan,
 * and it gets back the same channels. EEPROM methods work on a temporary module and require
 * exactly one connected device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace DalleVex.Om.PpcLib.Modules
{
    // ReSharper disable once InconsistentNaming
    // ReSharper disable once IdentifierTypo
    internal class MicPowerSupplyModuleList : ITedsDataModule
    {
        /// <summary>
        /// Live modules, shared between the enumeration thread and callers; lookups and changes
        /// here take its lock.
        /// </summary>
        private readonly List<MicPowerSupplyModule> _micPowerSupplyModules;
        /// <summary>
        /// Serial number, variant and channel list of each module found in the initial scan; used
        /// to restore channels when a device is plugged in again.
        /// </summary>
        private readonly List<MicPowerSupplyModuleInfo> _moduleInfoList;
        /// <summary>
        /// Signalled by the constructor to start the initial scan on the enumeration thread;
        /// _initFinished is set when that scan ends.
        /// </summary>
        private readonly EventWaitHandle _initStarted;
        private readonly EventWaitHandle _initFinished;
        /// <summary>
        /// Set by the WMI handlers after they push a device ID, waking the enumeration thread.
        /// </summary>
        private readonly AutoResetEvent _devInsertedHandle;
        private readonly AutoResetEvent _devRemovedHandle;
        private readonly ManagementEventWatcher _deviceInsertionWatcher;
        private readonly ManagementEventWatcher _deviceRemovalWatcher;

        public AutoResetEvent FaultStatusEventHandle;

        public event EventHandler<TedsDataEventArgs> OnTedsReading;

        public List<Tuple<Func<bool>, WaitHandle>> DevEventHandlers = new List<Tuple<Func<bool>, WaitHandle>>();

        /// <summary>
        /// Vendor and product IDs formatted into the "vid_xxxx&amp;pid_xxxx" text that device IDs
        /// and interface paths are matched against.
        /// </summary>
        private readonly int _vid = 5092;
        private readonly int _pid = 0x0007;
        /// <summary>
        /// Managed layout of the Setup API device interface record; cbSize must hold its marshalled
        /// size before enumeration.
        /// </summary>
        public struct SP_DEVICE_INTERFACE_DATA
        {
            public Int32 cbSize;
            public Guid InterfaceClassGuid;
            public Int32 Flags;
            public Int32 Reserved;
        }
        /// <summary>
        /// Device interface class enumerated by GetAuxDeviceDescriptors.
        /// </summary>
        private Guid _classGuid = new Guid(0x52F44212, 0xEB1B, 0x4533, 0x91, 0x1C, 0xBB, 0x1B, 0x1F, 0x06, 0xB8, 0x44);
        /// <summary>
        /// Next channel number to hand out, starting at 1; static, so it keeps counting across
        /// instances of this list.
        /// </summary>
        static byte _chNum = 0x01;
        /// <summary>
        /// Device IDs queued by the WMI handlers and drained by the enumeration thread; being
        /// stacks, several queued IDs are handled newest first.
        /// </summary>
        private readonly ConcurrentStack<string> _devRemoved = new ConcurrentStack<string>();
        private readonly ConcurrentStack<string> _devInserted = new ConcurrentStack<string>();
        /// <summary>
        /// Channel currently holding TEDS, or -1 when free; calls for other channels are ignored
        /// until StopTeds frees it.
        /// </summary>
        private int _currentTedsChannel = -1;

        public const short DIGCF_PRESENT = 0x00000002;
        public const short DIGCF_DEVICEINTERFACE = 0x00000010;


        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);


        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern int SetupDiEnumDeviceInterfaces(
        IntPtr DeviceInfoSet,
        int DeviceInfoData,
        ref Guid InterfaceClassGuid,
        int MemberIndex,
        ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SetupDiGetClassDevs(
        ref Guid ClassGuid,
        string Enumerator,
        Int32 hwndParent,
        Int32 Flags);


        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupDiGetDeviceInterfaceDetail(
        IntPtr DeviceInfoSet,
        ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
        IntPtr DeviceInterfaceDetailData,
        Int32 DeviceInterfaceDetailDataSize,
        ref Int32 RequiredSize,
        IntPtr DeviceInfoData);

        /// <summary>
        /// With waitForScan the caller blocks until the initial scan has added and numbered all
        /// modules. The WMI watchers are created only after that point, so device changes during a
        /// blocking scan are not queued.
        /// </summary>
        public MicPowerSupplyModuleList(bool waitForScan)
        {
            _micPowerSupplyModules = new List<MicPowerSupplyModule>();
            _moduleInfoList = new List<MicPowerSupplyModuleInfo>();
            _initStarted = new AutoResetEvent(false);
            _initFinished = new AutoResetEvent(false);

            _devInsertedHandle = new AutoResetEvent(false);
            _devRemovedHandle = new AutoResetEvent(false);

            var enumerationThread = new Thread(MicPowerSupplyEnumerationThread) { Name = "MicPowerSupplyEnumerationThread", IsBackground = true };
            enumerationThread.Start();
            // Set after the thread starts; being an AutoResetEvent, WaitAny consumes it and the
            // scan runs once.
            _initStarted.Set();

            if (waitForScan)
            {
                _initFinished.WaitOne();
            }

            FaultStatusEventHandle = new AutoResetEvent(false);

            //hookup device change notifications
            _deviceInsertionWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'"));
            // The queries poll Plug and Play entities every 2 seconds (WITHIN 2); the handlers
            // keep only IDs containing this device's vid/pid text.
            _deviceInsertionWatcher.EventArrived += DeviceInsertedEvent;
            _deviceInsertionWatcher.Start();
            _deviceRemovalWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'"));
            _deviceRemovalWatcher.EventArrived += DeviceRemovedEvent;
            _deviceRemovalWatcher.Start();
        }


        private void SendTedsData(TedsDataEventArgs tedsData)
        {
            OnTedsReading?.Invoke(this, tedsData);
        }

        /// <summary>
        /// Switches on the relay for the channel only if no other channel holds TEDS; the channel
        /// then holds it until StopTeds. A channel no module owns is ignored.
        /// </summary>
        public void StartTeds(int channel)
        {
            MicPowerSupplyModule module;
            lock (_micPowerSupplyModules) module = _micPowerSupplyModules.Find(i => i.ContainsChannel((byte)channel));
            if (module != null)
            {
                if ((_currentTedsChannel == -1) || (_currentTedsChannel == channel))
                {
                    _currentTedsChannel = channel;
                    module.TedsSetRelayOn((byte)channel);
                }
            }
        }

        /// <summary>
        /// Finds the module by the held channel; with -1 no module matches, so the call does
        /// nothing.
        /// </summary>
        public void StopTeds()
        {
            MicPowerSupplyModule module;
            lock (_micPowerSupplyModules) module = _micPowerSupplyModules.Find(i => i.ContainsChannel((byte)_currentTedsChannel));
            if (module != null)
            {
                _currentTedsChannel = -1;
                module.TedsSetRelayOff();
            }
        }

        /// <summary>
        /// Sends the scan and reads the reply back to back, then raises OnTedsReading with a
        /// ScanReply whose data is null if the module failed.
        /// </summary>
        public void TedsScan(int channel)
        {
            MicPowerSupplyModule module;
            lock (_micPowerSupplyModules) module = _micPowerSupplyModules.Find(i => i.ContainsChannel((byte)channel));
            if (module != null)
            {
                if ((_currentTedsChannel == -1) || (_currentTedsChannel == channel))
                {
                    _currentTedsChannel = channel;
                    module.TedsScan(channel);
                    var reply = module.TedsScanReply();
                    var tedsDataEventArgs = new TedsDataEventArgs(TedsDataEventArgs.ReplyType.ScanReply, reply);
                    SendTedsData(tedsDataEventArgs);
                }
            }
        }
        /// <summary>
        /// Same ownership rule as TedsScan; the run reply, or null on failure, is raised as a
        /// RunReply event.
        /// </summary>
        public void TedsRun(int channel, byte[] data)
        {
            MicPowerSupplyModule module;
            lock (_micPowerSupplyModules) module = _micPowerSupplyModules.Find(i => i.ContainsChannel((byte)channel));
            if (module != null)
            {
                if ((_currentTedsChannel == -1) || (_currentTedsChannel == channel))
                {
                    _currentTedsChannel = channel;
                    module.TedsRun(channel, data);
                    var reply = module.TedsRunReply();
                    SendTedsData(new TedsDataEventArgs(TedsDataEventArgs.ReplyType.RunReply, reply));
                }
            }
        }

        /// <summary>
        /// Runs on a WMI thread; the ID is compared against the uppercase vid/pid text, so the
        /// match is case-sensitive, and matching IDs are queued for RemoveDeviceFromList.
        /// </summary>
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            var devId = (string)((ManagementBaseObject)e.NewEvent["TargetInstance"]).GetPropertyValue("DeviceID");
            var s = string.Format("vid_{0:x4}&pid_{1:x4}", _vid, _pid).ToUpper();
            if (devId.Contains(s))
            {
                _devRemoved.Push(devId);
                _devRemovedHandle.Set();
            }
        }

        /// <summary>
        /// Same filter as DeviceRemovedEvent; matching IDs are queued for AddDeviceToList.
        /// </summary>
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            var devId = (string)((ManagementBaseObject)e.NewEvent["TargetInstance"]).GetPropertyValue("DeviceID");
            var s = string.Format("vid_{0:x4}&pid_{1:x4}", _vid, _pid).ToUpper();
            if (devId.Contains(s))
            {
                _devInserted.Push(devId);
                _devInsertedHandle.Set();
            }
        }

        /// <summary>
        /// Drains every queued insertion. The last backslash-separated part of the WMI device ID,
        /// e.g. "Z" from "X\Y\Z", is matched case-insensitively against the third '#'-separated
        /// part of each interface path. A module not already listed is opened and waited on; it is
        /// kept and given its old channels only if its serial number is in _moduleInfoList, and
        /// otherwise it is shut down. Always returns true.
        /// </summary>
        private bool AddDeviceToList()
        {
            while (_devInserted.TryPop(out var dev))
            {
                var devId = dev.Substring(dev.LastIndexOf('\\')).Replace("\\", "");
                if (_micPowerSupplyModules.Find(i => i.DevId.Equals(devId, StringComparison.OrdinalIgnoreCase)) == null)
                {
                    foreach (var descriptor in GetAuxDeviceDescriptors())
                    {
                        var d = descriptor.Split('#');
                        if (d[2].Equals(devId, StringComparison.OrdinalIgnoreCase))
                        {
                            var newModule = new MicPowerSupplyModule(devId, _pid, descriptor);
                            // Waits for the background variant read so Variant and _maxDisplay are
                            // set before SetDisplay runs.
                            newModule.DevInitComplete.WaitOne();
                            var moduleInfo = _moduleInfoList.FirstOrDefault(m => m.SerialNumber.Equals(newModule.SerialNumberString, StringComparison.OrdinalIgnoreCase));
                            if (moduleInfo != null)
                            {
                                lock (_micPowerSupplyModules) _micPowerSupplyModules.Add(newModule);
                                newModule.SetChList(moduleInfo.ChList);
                                newModule.SetDisplay(moduleInfo.ChList);
                            }
                            else
                            {
                                newModule.Shutdown();
                            }
                            break;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Drains every queued removal, shuts down the matching module and drops it from the list;
        /// IDs with no listed module are skipped. Always returns true.
        /// </summary>
        private bool RemoveDeviceFromList()
        {
            while (_devRemoved.TryPop(out var dev))
            {
                var devId = dev.Substring(dev.LastIndexOf('\\')).Replace("\\", "");
                var module = _micPowerSupplyModules.Find(i => i.DevId.Equals(devId, StringComparison.OrdinalIgnoreCase));
                if (module != null)
                {
                    module.Shutdown();
                    lock (_micPowerSupplyModules) _micPowerSupplyModules.Remove(module);
                }
            }
            return true;
        }

        /// <summary>
        /// Never returns. WaitAny gives the lowest signalled index, so the initial scan (0) is
        /// handled before pending insertions (1) and removals (2).
        /// </summary>
        private void MicPowerSupplyEnumerationThread()
        {
            var handles = new WaitHandle[] { _initStarted, _devInsertedHandle, _devRemovedHandle };
            while (true)
            {
                switch (WaitHandle.WaitAny(handles))
                {
                    case 0:
                        //do initialization stuff
                        foreach (var descriptor in GetAuxDeviceDescriptors())
                        {
                            var devId = descriptor.Split('#')[2];
                            var module = new MicPowerSupplyModule(devId, _pid, descriptor);
                            module.DevInitComplete.WaitOne();
                            lock (_micPowerSupplyModules) _micPowerSupplyModules.Add(module);
                        }
                        // Sorted by the hex serial number so channel numbers follow serial order:
                        // a 4-channel module followed by a 2-channel one get {1, 2, 3, 4} and {5,
                        // 6}.
                        lock (_micPowerSupplyModules) _micPowerSupplyModules.Sort((x, y) => x.SerialNumber.CompareTo(y.SerialNumber));
                        foreach (var module in _micPowerSupplyModules)
                        {
                            var n = module.GetChCount(module.Variant); //get ch count
                            var chIdList = new byte[n];
                            for (byte j = 0; j < n; j++)
                            {
                                chIdList[j] = _chNum++;
                            }
                            module.SetChList(chIdList);
                            module.SetDisplay(chIdList);
                        }
                        foreach (var module in _micPowerSupplyModules)
                        {
                            // Recorded after numbering so later reinsertions can restore the same
                            // channel list.
                            _moduleInfoList.Add(new MicPowerSupplyModuleInfo(module.SerialNumberString, module.Variant, module.ChIdList));
                        }

                        // Releases a constructor blocked in waitForScan.
                        _initFinished.Set();

                        break;
                    case 1: //add device
                        AddDeviceToList();
                        break;
                    case 2: //remove device
                        RemoveDeviceFromList();
                        break;
                }
            }
        }

        /// <summary>
        /// Stops only the WMI watchers; the enumeration thread and the open modules are left as
        /// they are.
        /// </summary>
        public void Shutdown()
        {
            _deviceInsertionWatcher.Stop();
            _deviceInsertionWatcher.Dispose();
            _deviceRemovalWatcher.Stop();
            _deviceRemovalWatcher.Dispose();
        }

        /// <summary>
        /// Requires exactly one connected interface, otherwise returns an object carrying only the
        /// error. A temporary module is opened for the read and shut down in the finally block even
        /// if the read throws.
        /// </summary>
        public MicPowerModuleEepromData GetEepromData()
        {
            //get module
            var descriptors = GetAuxDeviceDescriptors();
            if (descriptors.Length > 1)
            {
                return new MicPowerModuleEepromData()
                {
                    ErrorString = MicPowerModuleEepromData.Errors.MultipleModulesConnected
                };
            }
            if (descriptors.Length == 0)
            {
                return new MicPowerModuleEepromData()
                {
                    ErrorString = MicPowerModuleEepromData.Errors.NoModulesConnected
                };
            }
            var d = descriptors[0].Split('#');
            var module = new MicPowerSupplyModule(d[2], _pid, descriptors[0]);
            try
            {
                return new MicPowerModuleEepromData(module.GetEepromData());
            }
            finally
            {
                module.Shutdown();
            }
        }

        /// <summary>
        /// Returns the same object with ErrorString set on a count mismatch or a failed write; on
        /// success it returns fresh data read back from the module, which is then shut down.
        /// </summary>
        public MicPowerModuleEepromData SetEepromData(MicPowerModuleEepromData micPowerEepromData)
        {
            //get module
            var descriptors = GetAuxDeviceDescriptors();
            if (descriptors.Length > 1)
            {
                micPowerEepromData.ErrorString = MicPowerModuleEepromData.Errors.MultipleModulesConnected;
                return micPowerEepromData;
            }
            if (descriptors.Length == 0)
            {
                micPowerEepromData.ErrorString = MicPowerModuleEepromData.Errors.NoModulesConnected;
                return micPowerEepromData;
            }
            var d = descriptors[0].Split('#');
            var module = new MicPowerSupplyModule(d[2], _pid, descriptors[0]);
            try
            {
                if (!module.SetEepromData(micPowerEepromData))
                {
                    micPowerEepromData.ErrorString = MicPowerModuleEepromData.Errors.CouldNotSetEepromData;
                    return micPowerEepromData;
                }
                return module.GetEepromData();
            }
            finally
            {
                module.Shutdown();
            }
        }

        /// <summary>
        /// Clears through a temporary module and returns the data read back afterwards; if the
        /// calibration jumper blocks the clear, the returned data is simply unchanged.
        /// </summary>
        public MicPowerModuleEepromData ClearEepromData()
        {
            var descriptors = GetAuxDeviceDescriptors();
            if (descriptors.Length > 1)
            {
                return new MicPowerModuleEepromData()
                {
                    ErrorString = MicPowerModuleEepromData.Errors.MultipleModulesConnected
                };
            }
            if (descriptors.Length == 0)
            {
                return new MicPowerModuleEepromData()
                {
                    ErrorString = MicPowerModuleEepromData.Errors.NoModulesConnected
                };
            }
            var d = descriptors[0].Split('#');
            var module = new MicPowerSupplyModule(d[2], _pid, descriptors[0]);
            try
            {
                module.ClearEepromData();
                return module.GetEepromData();
            }
            finally
            {
                module.Shutdown();
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, holding the initial-scan entries.
        /// </summary>
        public List<MicPowerSupplyModuleInfo> GetMicPowerSupplyModuleList()
        {
            return _moduleInfoList;
        }

        /// <summary>
        /// Copies the list under the lock, so the lazy enumeration is not affected by later
        /// additions or removals; Detail throws for a module whose variant Description does not
        /// know.
        /// </summary>
        public IEnumerable<ModuleDetail> GetMicPowerModuleDetails()
        {
            MicPowerSupplyModule[] modules;
            lock (_micPowerSupplyModules) modules = _micPowerSupplyModules.ToArray();
            foreach (var module in modules)
            {
                yield return module.Detail;
            }
        }

        /// <summary>
        /// Enumerates present interfaces of _classGuid with the Setup API until
        /// SetupDiEnumDeviceInterfaces returns 0. For each, a first detail call with no buffer only
        /// reports the size needed; a buffer of that size is allocated, its cbSize set, and a
        /// second call fills in the path. Only paths containing the lowercase vid/pid text are
        /// kept.
        /// </summary>
        public string[] GetAuxDeviceDescriptors()
        {
            var result = new List<string>();
            var hDevInfo = SetupDiGetClassDevs(ref _classGuid, null, 0, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

            var i = 0; //device index
            while (true)
            {
                var devIfcData = new SP_DEVICE_INTERFACE_DATA
                {
                    cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA))
                };

                var b = SetupDiEnumDeviceInterfaces(hDevInfo, 0, ref _classGuid, i, ref devIfcData);
                if (b == 0) { break; }

                var requiredSize = 0;
                SetupDiGetDeviceInterfaceDetail(hDevInfo, ref devIfcData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
                var detail = Marshal.AllocHGlobal(requiredSize);
                // The detail record's cbSize is written as 4 plus one character, the size of its
                // header; the path string starts right after that 4-byte field, which is why the
                // pointer below adds 4.
                Marshal.WriteInt32(detail, 4 + Marshal.SystemDefaultCharSize);
                SetupDiGetDeviceInterfaceDetail(hDevInfo, ref devIfcData, detail, requiredSize, ref requiredSize, IntPtr.Zero);
                var pDevicePathName = new IntPtr(detail.ToInt64() + 4);
                var vid = string.Format("vid_{0:x4}&pid_{1:x4}", _vid, _pid);
                var desc = Marshal.PtrToStringAuto(pDevicePathName);
                if ((desc != null) && (desc.Contains(vid)))
                {
                    result.Add(desc); //from the descriptor, we can get the vendor-id, the product id, and hence any serial number, if needed
                }
                // Freed on each pass, after the path has been copied into a managed string.
                Marshal.FreeHGlobal(detail);
                i++;
            }
            // Releases the device information set once enumeration ends.
            SetupDiDestroyDeviceInfoList(hDevInfo);
            return result.ToArray();
        }
    }
}
