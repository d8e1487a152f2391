// One test a job, through the program as Program joins it: GNP output and input, and the GNP lock.
using System;
using Xunit;
using static DeviceConnector.Tests.Connector;

namespace DeviceConnector.Tests
{
    /// <summary>
    /// Each test starts a real program with the headset and drives GNP through stdin actions and
    /// the input file.
    /// </summary>
    public class GnpJobTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ForwardsGnpOutputAsTheAllowListSaysOnceGnpIsUsed(bool privateGnp)
        {
            using var c = new Connector().Add("headset", Headset()).Start(privateGnp ? "--enable-private-gnp" : "");
            // Type 1 on command 1 subcommand 1 is a read. The write below is the same command with
            // type 2 and one data byte.
            var read = Packet(1, 1, 0x0001, 0x0001);
            var write = Packet(2, 2, 0x0001, 0x0001, 0x41);

            // Sent before useGnp, so the program refuses it with a warning.
            c.Send(new { action = "gnpOutput", transportId = HeadsetId, commandData = read });
            c.WaitLog("warning", "GNP feature is not enabled");
            c.Send(new { action = "useGnp" });
            c.Send(new { action = "gnpOutput", transportId = HeadsetId, commandData = write });
            c.Send(new { action = "gnpOutput", transportId = HeadsetId, commandData = read });

            // The read sent after useGnp reaches the device.
            c.WaitHost($"hid-output {HeadsetId} 0xff00 0x0001 {Hex(read)}");
            if (privateGnp)
            {
                // With --enable-private-gnp the write passes the allow list as well.
                c.WaitHost($"hid-output {HeadsetId} 0xff00 0x0001 {Hex(write)}");
            }
            else
            {
                // Without private GNP the write is refused, and since GNP is now on the refusal
                // comes back as gnpInput.
                c.Wait("gnpInput", e => e.Is("transportId", HeadsetId) && e.Is("commandData", new byte[] { 1, 0x10, 2, 5, 0xFF, 0, 1, 0, 0, 0 }));
                Assert.DoesNotContain(c.HostLog, l => l.Contains(Hex(write)));
            }
            // The read appears exactly once, so the copy sent before useGnp was dropped rather
            // than held back.
            Assert.Single(c.HostLog, l => l.Contains(Hex(read)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RelaysGnpInputAsGnpOrAsHidInputWhileGnpIsOff(bool useGnp)
        {
            // A HID headset and a BLE device, so GNP input is checked over both transports.
            using var c = new Connector().Add("headset", Headset()).Add("ble", Device("ble", BleId, "BLE0001", 0x24C8)).Start();
            var packet = Packet(3, 4, 0x0102, 0x0001, 7);
            if (useGnp)
            {
                c.Send(new { action = "useGnp" });
                // Actions and input lines travel different channels. Waiting for this round trip
                // makes sure useGnp has been handled before the input lines below are written.
                c.Send(new { action = "requestHidFeature", id = HeadsetId, usagePage = 11, usage = 158, token = "sync" });
                c.Wait("responseHidFeature");
            }

            // 65280 is 0xFF00. Page 0xFF00 usage 1 is the headset's GN data input.
            c.Input($"hid {HeadsetId} 65280 1 {Hex(packet)}");
            c.Input($"gnp {BleId} {Hex(packet)}");
            c.Input($"hid {HeadsetId} 11 32 01");

            // This is the last line written. It is awaited first, so the checks for absent events
            // run after the earlier lines have had their turn.
            c.Wait("hidInput", e => e.Is("usage", 32));
            if (useGnp)
            {
                c.Wait("gnpInput", e => e.Is("transportId", HeadsetId) && e.Is("commandData", packet));
                c.Wait("gnpInput", e => e.Is("transportId", BleId) && e.Is("commandData", packet));
                // With GNP on, nothing on page 0xFF00 comes out as hidInput; Is compares with
                // "65280".
                Assert.DoesNotContain(c.Events, e => e.Is("usagePage", 0xFF00));
            }
            else
            {
                c.Wait("hidInput", e => e.Is("id", HeadsetId) && e.Is("usagePage", 0xFF00) && e.Is("usage", 1) && e.Is("value", packet));
                // With GNP off, the BLE device's packet produces no gnpInput at all.
                Assert.DoesNotContain(c.Events, e => e.Is("event", "gnpInput"));
            }
        }

        [Fact]
        public void GrantsGnpLocksOneAtATime()
        {
            using var c = new Connector().Start();

            c.Send(new { action = "requestGnpLock", token = "first" });
            // The first request is granted at once because nothing holds the lock.
            c.Wait("responseGnpLock", e => e.Is("token", "first"));
            c.Send(new { action = "requestGnpLock", token = "second" });
            // "never" was never acquired, so releasing it fails with a logged error.
            c.Send(new { action = "releaseGnpLock", token = "never" });
            c.WaitLog("error", "never, but it has not been acquired");
            // Checked after that error arrives, by which time "second" was sent and is still not
            // granted while "first" holds the lock.
            Assert.DoesNotContain(c.Events, e => e.Is("token", "second"));
            c.Send(new { action = "releaseGnpLock", token = "first" });

            // Releasing the held lock grants the next queued request.
            c.Wait("responseGnpLock", e => e.Is("token", "second"));
        }
    }
}
