/*
 * Front end for TEDS and SysCheck work on the power modules. It owns a MicPowerSupplyModuleList
 * and queues each TEDS reply that list raises. TakeTedsData hands those replies out in order to
 * TedsAcquisition and SysCheckOperations, which also get TedsRun delegates to send commands. Every
 * TEDS operation here goes through RunTeds, which clears the queue, starts TEDS on the channel,
 * scans, runs the operation and always stops TEDS. Calls share one queue and one TedsAcquisition,
 * so each must finish before the next starts.
 */
using System;
using System.Collections.Generic;
using DalleVex.Om.Acquisitions;
using DalleVex.Om.PpcLib.Modules;
using DalleVex.TEDS;
using MicPowerModule;
using SharedMicPowerModule;

namespace DalleVex.Om.PpcLib
{
    /// <summary>
    /// Joins the connected power modules, the TEDS replies they send, TedsAcquisition and SysCheckOperations.
    /// </summary>
    public class ModuleList
    {
        private readonly MicPowerSupplyModuleList _modules;
        private readonly Queue<TedsDataEventArgs> _tedsReplies = new Queue<TedsDataEventArgs>();
        private readonly TedsAcquisition _tedsAcq = new TedsAcquisition();

        public ModuleList()
        {
            _modules = new MicPowerSupplyModuleList(true);
            // Replies are stored in arrival order; this handler is the only place that adds to the
            // queue.
            _modules.OnTedsReading += (sender, tedsData) => _tedsReplies.Enqueue(tedsData);
            // SysCheck gets the same TakeTedsData, so its replies also come from this queue.
            SysCheck = new SysCheckOperations(_modules, TakeTedsData);
        }

        public SysCheckOperations SysCheck { get; }

        public IEnumerable<IMicPowerModuleInfo> ModuleInfoList => _modules.GetMicPowerSupplyModuleList();

        /// <summary>
        /// The TEDS of the microphone on the input; an empty one when the input has none.
        /// </summary>
        public ITeds ReadTeds(int channel)
        {
            // This uses the overload without a family, so Acquire itself consumes the scan reply.
            // When Acquire returns false, the caller gets an empty BasicTeds whose KeyValues is
            // null.
            return RunTeds(channel, () => _tedsAcq.Acquire(TakeTedsData, TedsRun(channel))) ? _tedsAcq.BasicData : new BasicTeds();
        }

        public byte[] ReadTedsMemory(int channel)
        {
            return RunTeds(channel, () => _tedsAcq.ReadTedsMemory(TakeTedsData, TedsRun(channel)));
        }

        public bool WriteStdTeds(int channel, byte[] tedsData)
        {
            // The family is only checked, not passed on: the write just needs a device to be
            // found.
            return RunTeds(channel, family => _tedsAcq.WriteStdTeds(tedsData, TakeTedsData, TedsRun(channel)));
        }

        public string ReadUserData(int channel)
        {
            return RunTeds(channel, family => _tedsAcq.ReadUserData(family, false, TakeTedsData, TedsRun(channel)).SysCheckData);
        }

        public bool WriteUserData(int channel, string userData)
        {
            return RunTeds(channel, family =>
            {
                // User data is read first to learn the SysCheck selector's byte and bit index, and
                // the write then goes to that place.
                var read = _tedsAcq.ReadUserData(family, false, TakeTedsData, TedsRun(channel));
                return _tedsAcq.WriteUserData(family, read.SysCheckSelectorByteIndex, read.SysCheckSelectorBitIndex, userData, TakeTedsData, TedsRun(channel));
            });
        }

        public bool InitSysCheckUserData(int channel, string pid, string tc1, string tc2)
        {
            return RunTeds(channel, family =>
            {
                var read = _tedsAcq.ReadUserData(family, false, TakeTedsData, TedsRun(channel));
                return _tedsAcq.InitSysCheckUserData(family, read.SysCheckSelectorByteIndex, read.SysCheckSelectorBitIndex, TakeTedsData, TedsRun(channel), pid, tc1, tc2);
            });
        }

        public SysCheckEnvValues SysCheckReadEnv(int channel)
        {
            return SysCheck.ReadEnv(channel);
        }

        public void SysCheckEnableLed(int channel, int redTime, int greenTime, int blueTime)
        {
            SysCheck.EnableLed(channel, redTime, greenTime, blueTime);
        }

        public void SysCheckSetRefValue(int channel, string refType, string refValue)
        {
            SysCheck.SetRefValue(channel, refType, refValue);
        }

        public string SysCheckGetRefValue(int channel, string refType)
        {
            return SysCheck.GetRefValue(channel, refType);
        }

        public void SysCheckEnableGen(int channel, bool enabled, int freq)
        {
            SysCheck.EnableGen(channel, enabled, freq);
        }

        /// <summary>
        /// The next queued reply; the modules reply at once, so an empty queue means no reply came.
        /// </summary>
        private TedsDataEventArgs TakeTedsData()
        {
            // A command whose reply never arrived gets a Failed status instead of waiting.
            return _tedsReplies.Count > 0 ? _tedsReplies.Dequeue() : new TedsDataEventArgs(TedsDataEventArgs.RunStatus.Failed);
        }

        private Action<byte[]> TedsRun(int channel)
        {
            return data => _modules.TedsRun(channel, data);
        }

        /// <summary>
        /// Puts the input into TEDS mode and scans it, runs the operation (which takes the scan reply), then leaves TEDS mode.
        /// </summary>
        private T RunTeds<T>(int channel, Func<T> operation)
        {
            try
            {
                // Clearing drops stale replies from an earlier call, so the first reply taken
                // belongs to this scan.
                _tedsReplies.Clear();
                _modules.StartTeds(channel);
                _modules.TedsScan(channel);
                return operation();
            }
            finally
            {
                // StopTeds runs even when the operation throws, so the input never stays in TEDS
                // mode.
                _modules.StopTeds();
            }
        }

        /// <summary>
        /// As RunTeds, for an operation on the family of the microphone that the scan found.
        /// </summary>
        private T RunTeds<T>(int channel, Func<int, T> operation)
        {
            return RunTeds(channel, () =>
            {
                var result = TakeTedsData();
                // A failed scan, or family TEDS_FAMILY_NONE, raises SysCheckCommandError before
                // the operation runs; the outer RunTeds still stops TEDS.
                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }
                return operation(result.Family);
            });
        }
    }
}
