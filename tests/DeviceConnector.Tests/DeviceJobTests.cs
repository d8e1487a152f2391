// One test a job, through the program as Program joins it: start and stop, devices coming and going, HID traffic.
using System.Linq;
using Xunit;
using static DeviceConnector.Tests.Connector;

namespace DeviceConnector.Tests
{
    /// <summary>
    /// Each test starts a real program process in its own machine folder and disposes it at the
    /// end.
    /// </summary>
    public class DeviceJobTests
    {
        [Fact]
        public void StartsWithReadyThenAttachThenScanCompleteAndStopsWhenInputEnds()
        {
            // Both device files exist before Start, so both devices arrive in the initial scan
            // rather than as hot-plugs.
            using var c = new Connector().Add("headset", Headset()).Add("usb", Device("usb", @"USB\VID_0B0E&PID_0300\US0001", null, 0x0300)).Start();

            // Reads the snapshot, not Wait, because Start has already consumed deviceScanComplete.
            // The order checked is ready, one attach per device, then scan complete.
            Assert.Equal(new[] { "ready", "attach", "attach", "deviceScanComplete" }, c.Events.Take(4).Select(e => e.Get("event")));
            // No registry key was created, so the ready event reports the other application as
            // absent.
            Assert.True(c.Wait("ready").Is("fenlarioDirectInstalled", false));
            var attach = c.Wait("attach", e => e.Is("id", HeadsetId) && e.Is("serialNumber", "HS0001") && e.Is("productId", 0x24C8));
            // The descriptor arrives as JSON text. The headset's feature item is page 0x0B (11)
            // with usage 0x9E (158).
            Assert.Contains("\"reportType\":\"Feature\",\"usagePage\":11,\"usage\":158", attach.Get("descriptor"));
            c.AssertExit(true, 0);
        }

        [Fact]
        public void StopsOnSigint()
        {
            // No devices, so Start returns after an empty scan.
            using var c = new Connector().Start();

            c.Interrupt();

            c.WaitLog("warning", "received signal to terminate");
            // The handler cancels the run and takes the signal: the run ends as on the end of input.
            c.AssertExit(false, 0);
        }

        /// <summary>
        /// The columns are: device kind, extra command-line flag, expected connection type,
        /// expected serial, and whether the attach lists the gnp feature.
        /// </summary>
        [Theory]
        [InlineData("hid", "", "Usb", "HS0001", true)]
        [InlineData("usb", "", "Usb", null, false)]
        [InlineData("ble", "", "BT", "BLE0001", true)]
        [InlineData("bt", "--enable-classic-bt", "Bluetooth", "BT0001", true)]
        [InlineData("bt", "--enable-classic-bt-without-gnp", "Bluetooth", "0011223344BB", false)]
        public void AttachesAndDetachesADevice(string kind, string flag, string connection, string serial, bool gnp)
        {
            // For the kinds ble and bt, the id and file come from the shared helpers. Any kind not
            // named falls to the classic Bluetooth case with its address.
            var (id, device) = kind switch
            {
                "hid" => (HeadsetId, Headset()),
                "usb" => (@"USB\VID_0B0E&PID_0300\US0001", Device("usb", @"USB\VID_0B0E&PID_0300\US0001", null, 0x24C8)),
                "ble" => (BleId, Device("ble", BleId, "BLE0001", 0x24C8)),
                _ => (@"BTHENUM\DEV_0011223344BB", Device("bt", @"BTHENUM\DEV_0011223344BB", "BT0001", 0x24C8, "00:11:22:33:44:BB"))
            };
            using var c = new Connector().Start(flag);

            // Added after Start, so the device arrives as a hot-plug rather than in the initial
            // scan.
            c.Add("device", device);

            var attach = c.Wait("attach", e => e.Is("id", id));
            Assert.Equal(connection, attach.GetProperty("connection").Get("type"));
            // For usb the expected null means the attach has no serialNumber member at all,
            // because Get turns a JSON null into the text "null".
            Assert.Equal(serial, attach.Get("serialNumber"));
            Assert.True(attach.Is("vendorId", 0x0B0E) && attach.Is("productId", 0x24C8));
            // An attach without a features member counts as having neither feature.
            Assert.Equal(gnp, attach.Get("features")?.Contains("\"gnp\"") ?? false);
            // callControl is expected only for the kinds starting with 'b', that is ble and bt.
            Assert.Equal(kind[0] == 'b', attach.Get("features")?.Contains("\"callControl\"") ?? false);

            c.Remove("device");

            // Is cannot compare with null, so a missing serial is matched as an empty string.
            c.Wait("detach", e => e.Is("id", id) && e.Is("serialNumber", serial ?? ""));
        }

        [Fact]
        public void RelaysHidInput()
        {
            using var c = new Connector().Add("headset", Headset()).Start();

            // Input lines take the form "hid <id> <page> <usage> <hex>", with page and usage in
            // decimal. Here 11/32 is the headset's 0x0B/0x20 input item and 12/224 is 0x0C/0xE0.
            c.Input($"hid {HeadsetId} 11 32 01");
            c.Input($"hid {HeadsetId} 11 32 00");
            c.Input($"hid {HeadsetId} 12 224 0a0b");

            // The value is compared in base64 form, as Is renders byte arrays.
            c.Wait("hidInput", e => e.Is("id", HeadsetId) && e.Is("usagePage", 11) && e.Is("usage", 32) && e.Is("value", new byte[] { 1 }));
            c.Wait("hidInput", e => e.Is("usage", 32) && e.Is("value", new byte[] { 0 }));
            c.Wait("hidInput", e => e.Is("usagePage", 12) && e.Is("usage", 224) && e.Is("value", new byte[] { 10, 11 }));
        }

        [Fact]
        public void WritesHidOutputOfButtonsValueArraysAndGnDataFragments()
        {
            using var c = new Connector().Add("headset", Headset()).Start();
            // Sent below in two HID writes of 6 bytes and the rest. The host.log check expects a
            // single write of the whole packet, so the program must join the fragments before
            // writing.
            var packet = Packet(4, 2, 0x0100, 0x0001, 1, 2, 3);
            // Type 2 against command 1 subcommand 1, which the allow list makes read-only.
            var denied = Packet(5, 2, 0x0001, 0x0001, 0x41);

            c.Send(new { action = "hidOutput", id = HeadsetId, usagePage = 8, usage = 9, value = new byte[] { 1 } });
            c.Send(new { action = "hidOutput", id = HeadsetId, usagePage = 12, usage = 225, value = new byte[] { 5, 6 } });
            c.Send(new { action = "hidOutput", id = HeadsetId, usagePage = 0xFF00, usage = 1, value = packet.Take(6).ToArray() });
            c.Send(new { action = "hidOutput", id = HeadsetId, usagePage = 0xFF00, usage = 1, value = packet.Skip(6).ToArray() });
            c.Send(new { action = "hidOutput", id = HeadsetId, usagePage = 0xFF00, usage = 1, value = denied });

            // host.log writes the page and usage as 0x plus four lowercase hex digits, then the
            // value in hex.
            c.WaitHost($"hid-output {HeadsetId} 0x0008 0x0009 01");
            c.WaitHost($"hid-output {HeadsetId} 0x000c 0x00e1 0506");
            c.WaitHost($"hid-output {HeadsetId} 0xff00 0x0001 {Hex(packet)}");
            // The allow list denies the IDENT write: a NACK comes back, as HID input while GNP is off.
            c.Wait("hidInput", e => e.Is("usagePage", 0xFF00) && e.Is("value", new byte[] { 1, 0x10, 5, 5, 0xFF, 0, 1, 0, 0, 0 }));
            // Checked only after the NACK has arrived, so the denied packet has already been
            // handled.
            Assert.DoesNotContain(c.HostLog, l => l.Contains(Hex(denied)));
        }

        [Fact]
        public void SetsAndRequestsHidFeatures()
        {
            using var c = new Connector().Add("headset", Headset()).Start();

            c.Send(new { action = "requestHidFeature", id = HeadsetId, usagePage = 11, usage = 158, token = "before" });
            // The feature starts at 0. The response's value is matched as number text.
            c.Wait("responseHidFeature", e => e.Is("token", "before") && e.Is("value", 0));
            c.Send(new { action = "setHidFeature", id = HeadsetId, usagePage = 11, usage = 158, value = 1 });
            c.Send(new { action = "requestHidFeature", id = HeadsetId, usagePage = 11, usage = 158, token = "after" });

            // The set reaches the device as a host.log feature write.
            c.WaitHost($"hid-feature {HeadsetId} 0x000b 0x009e 01");
            // Matched by token, so this is the response to the second request.
            c.Wait("responseHidFeature", e => e.Is("token", "after") && e.Is("value", 1));
        }
    }
}
