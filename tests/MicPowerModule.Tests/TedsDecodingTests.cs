/*
 * Checks TEDS decoding against a memory image built in the test instead of read from hardware.
 * SysCheckImage packs (value, bit width) pairs and the user text into a bit stream, then splits it
 * into four checksummed 32-byte pages. Two lambdas stand in for the device: one hands out queued
 * replies, the other answers memory reads from the image. The second test packs 7-bit text
 * directly to check that string building stops at the first NUL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalleVex.Om.Acquisitions;
using DalleVex.Om.PpcLib.Modules;
using DalleVex.TEDS;
using Xunit;

namespace MicPowerModule.Tests
{
    public class TedsDecodingTests
    {
        private const string UserText = "246AE {: Pid 00003F RF 250 }";

        [Fact]
        public void AcquireDecodesSysCheckMicrophone()
        {
            var image = SysCheckImage();
            var replies = new Queue<TedsDataEventArgs>();
            replies.Enqueue(new TedsDataEventArgs(TedsDataEventArgs.ReplyType.ScanReply, new byte[] { 0, 45 }));
            // Once the queue is empty, every take returns a Failed reply, which is how the failure
            // cases below end.
            Func<TedsDataEventArgs> takeTeds = () => replies.Count > 0 ? replies.Dequeue() : new TedsDataEventArgs(TedsDataEventArgs.RunStatus.Failed);
            // A command whose fourth byte is 0xf0 gets a RunReply holding a zero byte, then cmd[7]
            // image bytes starting at offset cmd[4]; any other command queues a failure.
            Action<byte[]> runTeds = cmd => replies.Enqueue(cmd[3] != 0xf0
                ? new TedsDataEventArgs(TedsDataEventArgs.RunStatus.Failed)
                : new TedsDataEventArgs(TedsDataEventArgs.ReplyType.RunReply, new byte[] { 0 }.Concat(image.Skip(cmd[4]).Take(cmd[7])).ToArray()));

            var acquisition = new TedsAcquisition();
            // Before Acquire runs, the status cell reads "Not Measured".
            Assert.Equal("Not Measured", acquisition.GetTabularData()[0, 1]);
            Assert.True(acquisition.Acquire(takeTeds, runTeds));
            var table = acquisition.GetTabularData();
            Assert.Equal(new[] { "Model", "246" }, new[] { table[1, 0], table[1, 1] });
            var teds = acquisition.BasicData;

            Assert.Equal(new[] { "24", "246", "1", "5", "100246", "27" },
                new[] { TedsUtils.TedsManfId, TedsUtils.TedsModelNumber, TedsUtils.TedsVersionLetter, TedsUtils.TedsVersionNumber, TedsUtils.TedsSerialNumber, TedsUtils.TedsTemplateId }
                    .Select(teds.LookupVariable));
            // The frequency goes in through Code's logarithmic rounding, so it decodes as 249.8 Hz
            // rather than 250 Hz.
            Assert.Equal(new[]
            {
                "ManufacturerID=24", "Model=246", "VersionLetter=A", "VersionNumber=5", "SerialNumber=100246", "TemplateID=27",
                "Sensitivity=0.05 V/Pa", "RefFrequency=249.8 Hz", "Polarization=Prepolarized", "MicType=Free field", "Size=1/2 inch",
                "EquivalentVolume=2E-08 m^3", "Sign=Positive", "CalDate=2026-03-02", "CalInitials=DVX", "CalPeriod=365 days", "MeasID=1"
            }, teds.KeyValues.Select(kv => kv.Name + "=" + kv.Value));
            Assert.Equal("DalleVex", teds.ManufactureName);
            Assert.Equal("A", teds.VersionLetter);
            Assert.Equal("0.05 V/Pa", teds.GetValue("Sensitivity"));

            var userData = new TedsAcquisition().ReadUserData(45, true, takeTeds, runTeds);
            // ReadUserData returns the whole user text, two numbers, and the text's first word.
            Assert.Equal((UserText, 22, 2, "246AE"), userData);

            // a scan that finds the microphone, then no reply to the memory read; a scan that finds another family
            var failed = new TedsAcquisition();
            replies.Enqueue(new TedsDataEventArgs(TedsDataEventArgs.ReplyType.ScanReply, new byte[] { 0, 45 }));
            // The runTeds here queues nothing, so the memory read takes the Failed fallback, and
            // the status cell changes to "Not Found".
            Assert.False(failed.Acquire(takeTeds, cmd => { }));
            Assert.Equal(TedsDataEventArgs.RunStatus.Failed, failed.Status);
            Assert.Equal("Not Found", failed.GetTabularData()[0, 1]);
            replies.Enqueue(new TedsDataEventArgs(TedsDataEventArgs.ReplyType.ScanReply, new byte[] { 0, 20 }));
            Assert.Null(failed.ReadTedsMemory(takeTeds, runTeds));
        }

        [Fact]
        public void SevenBitUserTextEndsAtFirstNul()
        {
            var bits = new BitStreamPacker();
            bits.AddBits(7, 3);
            foreach (var ch in UserText)
            {
                bits.AddBits((byte)ch, 7);
            }
            // Three NUL characters come before the 'x', so the decoded string must end before the
            // 'x'.
            bits.AddBits(0, 7 * 3);
            bits.AddBits((byte)'x', 7);

            var stream = new BitStream(bits.ToArray());
            Assert.Equal(7, stream.GetBitField(3));
            // Rounds the remaining length down to a multiple of 7, so any padding left after the
            // last whole character is not decoded.
            var numBits = stream.Count - stream.Index - (stream.Count - stream.Index) % 7;
            Assert.Equal(UserText, TdlHelper.BuildString(stream, numBits, 7, true));
        }

        // The DS2431 image of a SysCheck microphone: Basic TEDS, template 27, user text; 4 pages with checksums.
        private static byte[] SysCheckImage()
        {
            // The calibration date is stored as a day count from 1998-01-01.
            var calDate = (new DateTime(2026, 3, 2) - new DateTime(1998, 1, 1)).Days;
            var fields = new[]
            {
                24, 14, 246, 15, 1, 5, 5, 6, 100246, 24, 0, 2, 27, 8,
                0, 1, Code(0.05 / 1E-5, 1E-4), 16, Code(250 / 0.35, 0.0175), 8, 0, 2, 0, 1, 0, 2, 1, 2, 20, 8, 0, 1, 0, 1,
                calDate, 16, 4 | 22 << 5 | 24 << 10, 15, 365, 12, 1, 11, 3, 2, 1, 1
            };
            var bits = new BitStreamPacker();
            // Each even-indexed entry is a value and the entry after it is its width in bits.
            for (var i = 0; i < fields.Length; i += 2)
            {
                bits.AddBits(fields[i], fields[i + 1]);
            }
            foreach (var ch in UserText)
            {
                bits.AddBits((byte)ch, 7);
            }

            var stream = bits.ToArray();
            var image = new byte[128];
            // Each 32-byte page holds one checksum byte followed by 31 stream bytes. Any stream
            // bytes past 124 are dropped, and short pages stay zero-filled.
            for (var page = 0; page < 4; ++page)
            {
                var body = stream.Skip(page * 31).Take(31).ToArray();
                body.CopyTo(image, page * 32 + 1);
                // The checksum is the negated byte sum, so all 32 bytes of a page add up to zero
                // modulo 256.
                image[page * 32] = (byte)-body.Sum(b => b);
            }
            return image;
        }

        private static int Code(double ratio, double tolerance)
        {
            // Gives the whole number of (1 + 2 * tolerance) steps nearest to ratio. Because of the
            // rounding, the encoded value only comes back approximately.
            return (int)Math.Round(Math.Log(ratio) / Math.Log(1 + 2 * tolerance));
        }
    }
}
