/*
 * Exercises the CANAdapters API against the devices each adapter type lists. It covers names,
 * frames of both id kinds crossing between two channels on one bus, filtering, disposal and
 * reopening, and quirks of Kvaser, ECOM and RP1210. Listen turns a channel's MessageRecieved
 * events into a BlockingCollection. Next takes from it with a timeout and returns null when
 * nothing arrives, which is how the tests prove that a frame was not delivered. Parallel test runs
 * are disabled for the assembly, so no two tests hold the same device at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CANAdapters;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CANAdapterTests
    {
        internal class Frame
        {
            public uint Id;
            public bool Ext;
            public byte[] Data;
        }

        internal static BlockingCollection<Frame> Listen(ICANChannel channel)
        {
            var frames = new BlockingCollection<Frame>();
            // The handler may run on the channel's receive thread. The BlockingCollection lets the
            // test thread wait for frames safely.
            channel.MessageRecieved += (id, ext, data) => frames.Add(new Frame { Id = id, Ext = ext, Data = data });
            return frames;
        }

        internal static Frame Next(BlockingCollection<Frame> frames, int timeout = 2000)
        {
            Frame frame;
            // TryTake gives false when the timeout, 2000 ms by default, passes with nothing
            // queued, and that becomes null.
            return frames.TryTake(out frame, timeout) ? frame : null;
        }

        /// <summary>
        /// This yields one object[] per CANAdapterType value, so each MemberData theory runs once
        /// for every adapter type.
        /// </summary>
        public static IEnumerable<object[]> Types = Enum.GetValues(typeof(CANAdapterType)).Cast<object>().Select(x => new[] { x });

        // The two devices of each stand-in that share a bus (ICS lists each device's networks: HS of the first and of the second).
        static DeviceInfo[] Pair(CANAdapterType type)
        {
            var devices = CANAdapter.FindAvailableDevices(type).ToList();
            return type == CANAdapterType.ICS ? new[] { devices[0], devices[2] } : new[] { devices[0], devices[1] };
        }

        [Theory]
        [InlineData(CANAdapterType.Kvaser, "Stand-in CANlib Device Channel 0|Stand-in CANlib Device Channel 1")]
        [InlineData(CANAdapterType.ECOM, "ECOM 50001|ECOM 50002")]
        [InlineData(CANAdapterType.ICS, "ValueCAN HS CAN:70001|ValueCAN LS CAN:70001|ValueCAN HS CAN:70002|ValueCAN LS CAN:70002")]
        [InlineData(CANAdapterType.ETASOCI, "ETAS://ES581:1/CAN:1|ETAS://ES581:1/CAN:2")]
        [InlineData(CANAdapterType.RP1210, "RPSTUB Stand-in Adapter A|RPSTUB Stand-in Adapter B")]
        public void TypesAndDevicesListed(CANAdapterType type, string names)
        {
            Assert.Contains(type, CANAdapter.FindAvailableTypes());
            // The listed display names must match in number and in order. The unfiltered listing
            // must hold the same count for this type.
            Assert.Equal(names.Split('|'), CANAdapter.FindAvailableDevices(type).Select(x => x.DisplayName));
            Assert.Equal(names.Split('|').Length, CANAdapter.FindAvailableDevices().Count(x => x.Type == type));
        }

        [Theory]
        [MemberData(nameof(Types))]
        public void BothIdKindsReachTheOtherChannel(CANAdapterType type)
        {
            var pair = Pair(type);
            using (var sender = CANAdapter.CreateCANChannel(pair[0], 250000))
            using (var receiver = CANAdapter.CreateCANChannel(pair[1], 250000))
            {
                var received = Listen(receiver);
                // Listening on the sender as well checks that a channel does not receive its own
                // frames (Next(echoed, 100) is null).
                var echoed = Listen(sender);
                sender.SendMessage(0x123, false, new byte[] { 1, 2, 3 });
                sender.SendMessage(0x18FEF100, true, new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 });

                // ECOM drains its extended queue before its standard one.
                var frames = new[] { Next(received), Next(received) }.OrderBy(x => x.Ext).ToArray();
                var std = frames[0];
                Assert.Equal(0x123u, std.Id);
                Assert.False(std.Ext);
                Assert.Equal(new byte[] { 1, 2, 3 }, std.Data);
                var ext = frames[1];
                Assert.Equal(0x18FEF100u, ext.Id);
                Assert.True(ext.Ext);
                Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, ext.Data);
                Assert.Null(Next(echoed, 100));
                Assert.Null(receiver.GetRecieveException());
            }
        }

        [Theory]
        [MemberData(nameof(Types))]
        public void SetFilterDropsRefusedAndClearFiltersPassesAll(CANAdapterType type)
        {
            var pair = Pair(type);
            using (var sender = CANAdapter.CreateCANChannel(pair[0], 250000))
            using (var receiver = CANAdapter.CreateCANChannel(pair[1], 250000))
            {
                var received = Listen(receiver);
                // Filtering on 0x18FEF100 with mask 0x00FFFF00 passes 0x0CFEF1AA, because
                // 0x0CFEF1AA & 0x00FFFF00 = 0x00FEF100. It drops 0x18FEEE00, which gives
                // 0x00FEEE00.
                receiver.SetFilter(true, 0x18FEF100, 0x00FFFF00);
                sender.SendMessage(0x18FEEE00, true, new byte[] { 1 });
                sender.SendMessage(0x0CFEF1AA, true, new byte[] { 2 });
                Assert.Equal(0x0CFEF1AAu, Next(received).Id);
                // A 200 ms wait with nothing arriving shows that the refused frame was dropped and
                // not merely delayed.
                Assert.Null(Next(received, 200));

                receiver.ClearFilters();
                sender.SendMessage(0x18FEEE00, true, new byte[] { 3 });
                sender.SendMessage(0x7FF, false, new byte[] { 4 });
                // Sorting makes the check independent of arrival order. Both frames now pass,
                // including the one refused before.
                Assert.Equal(new uint[] { 0x7FF, 0x18FEEE00 }, new[] { Next(received).Id, Next(received).Id }.OrderBy(x => x));
            }
        }

        [Theory]
        [MemberData(nameof(Types))]
        public void DisposeStopsReceivingAndCloses(CANAdapterType type)
        {
            var pair = Pair(type);
            using (var sender = CANAdapter.CreateCANChannel(pair[0], 250000))
            {
                var channel = CANAdapter.CreateCANChannel(pair[1], 250000);
                var received = Listen(channel);
                channel.Dispose();
                sender.SendMessage(0x100, false, new byte[0]);
                // After Dispose the handler must not fire, so a frame sent to the disposed
                // channel's device is not seen within 200 ms.
                Assert.Null(Next(received, 200));

                // The driver lets a device be opened again only once it was closed.
                using (var again = CANAdapter.CreateCANChannel(pair[1], 250000))
                {
                    var frames = Listen(again);
                    sender.SendMessage(0x101, false, new byte[0]);
                    Assert.Equal(0x101u, Next(frames).Id);
                }
            }
        }

        [Fact]
        public void KvaserChannelOpenedFromLoadedInfoUsesTheMatchingChannel()
        {
            var listed = CANAdapter.FindAvailableDevices(CANAdapterType.Kvaser).Cast<CANAdapters.Kvaser.KvaserDeviceInfo>().ToList();
            // This info is built only from the three fields a saved copy carries. The frame
            // reaching first shows it opened a channel other than listed[0]'s.
            var loaded = new CANAdapters.Kvaser.KvaserDeviceInfo { DeviceName = listed[1].DeviceName, ChannelOfDevice = listed[1].ChannelOfDevice, SerialNumber = listed[1].SerialNumber };
            using (var first = CANAdapter.CreateCANChannel(listed[0], 500000))
            using (var second = CANAdapter.CreateCANChannel(loaded, 500000))
            {
                var received = Listen(first);
                second.SendMessage(0x42, false, new byte[] { 0x42 });
                Assert.Equal(0x42u, Next(received).Id);
            }
        }

        [Fact]
        public void ECOMRefusesABitRateWithoutCodeBeforeOpening()
        {
            var device = CANAdapter.FindAvailableDevices(CANAdapterType.ECOM).First();
            // A bit rate with no ECOM code throws ArgumentOutOfRangeException. The using that
            // follows then opens the same device at 250000, so the refused attempt left it free.
            Assert.Throws<ArgumentOutOfRangeException>(() => CANAdapter.CreateCANChannel(device, 250001));
            using (CANAdapter.CreateCANChannel(device, 250000)) { }
        }

        [Fact]
        public void RP1210ConnectsWithBaudAutoAndReportsDriverErrors()
        {
            var device = CANAdapter.FindAvailableDevices(CANAdapterType.RP1210).First();
            Assert.True(device.AutoBaud);
            using (CANAdapter.CreateCANChannel(device, 0))
            {
                // With the device still held by the baud-0 channel, a second open fails with the
                // driver's "Device in use" message.
                var inUse = Assert.ThrowsAny<Exception>(() => CANAdapter.CreateCANChannel(device, 250000));
                Assert.Equal("Device in use", inUse.Message);
            }
            // After the first channel is closed, 300000 is refused with the driver's own message,
            // not with an ArgumentOutOfRangeException.
            var nonStandard = Assert.ThrowsAny<Exception>(() => CANAdapter.CreateCANChannel(device, 300000));
            Assert.Equal("CAN baud rate not supported", nonStandard.Message);
        }
    }
}
