using System;
using System.Linq;

namespace DalleVex.Om.PpcLib.Modules
{
    public class TedsDataEventArgs : EventArgs
    {
        public enum RunStatus
        {
            NotRun,
            Success,
            Failed,
            ParseError
        }

        public enum ReplyType
        {
            ScanReply,
            RunReply
        }

        public TedsDataEventArgs(RunStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// A module's reply: [status, family] to a scan, [status, bytes read...] to a run; status 0 is success.
        /// </summary>
        public TedsDataEventArgs(ReplyType replyType, byte[] reply)
            : this(reply != null && reply.Length > 0 && reply[0] == 0 ? RunStatus.Success : RunStatus.Failed)
        {
            if (Status != RunStatus.Success)
            {
                return;
            }
            if (replyType == ReplyType.ScanReply)
            {
                Family = reply.Length > 1 ? reply[1] : 0;
            }
            else
            {
                Data = reply.Skip(1).ToArray();
            }
        }

        public RunStatus Status { get; }

        public int Family { get; }

        public byte[] Data { get; }
    }
}
