// One test a job, through the program as Program joins it: call locks, softphone focus, power, logs, unknown actions.
using System.IO;
using System.Linq;
using Xunit;
using static DeviceConnector.Tests.Connector;

namespace DeviceConnector.Tests
{
    /// <summary>
    /// Each test starts a real program and checks host-side jobs through events and host.log.
    /// </summary>
    public class HostJobTests
    {
        [Fact]
        public void HandsOutCallLocksAndReleasesThemOnRequestAndOnDetach()
        {
            using var c = new Connector().Add("headset", Headset()).Start();

            c.Send(new { action = "requestCallLock", transportId = HeadsetId });
            // The first request for the headset's id gets the lock.
            c.Wait("responseCallLock", e => e.Is("transportId", HeadsetId) && e.Is("acquired", true));
            // Asked again while held, the lock is refused and stays held until released.
            c.Send(new { action = "requestCallLock", transportId = HeadsetId });
            c.Wait("responseCallLock", e => e.Is("acquired", false));
            c.Send(new { action = "releaseCallLock", transportId = HeadsetId });
            // An explicit release reports callLockReleased for the same id.
            c.Wait("callLockReleased", e => e.Is("transportId", HeadsetId));
            c.Send(new { action = "requestCallLock", transportId = HeadsetId });
            c.Wait("responseCallLock", e => e.Is("acquired", true));

            c.Remove("headset");

            // Unplugging the device while it holds the lock ends the lock too.
            c.Wait("detach");
            c.Wait("callLockReleased", e => e.Is("transportId", HeadsetId));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RegistersTheSoftphoneAndRelaysFocusChanges(bool otherAppInstalled)
        {
            // Not started yet, so the registry key can be created first.
            using var c = new Connector();
            if (otherAppInstalled) c.WithOtherAppInstalled();
            c.Start();
            // The ready event reports whether the key was there at start.
            Assert.True(c.Wait("ready").Is("fenlarioDirectInstalled", otherAppInstalled));

            c.Send(new { action = "setSoftphoneInfo", id = "0f8fad5b-d9cb-469f-a165-70867728950e", name = "Test Phone" });

            // Without the other application the softphone is in focus from the start.
            c.Wait("softphoneInFocus", e => e.Is("inFocus", !otherAppInstalled));
            // The client id is written in braces in host.log.
            c.WaitHost("softphone RegisterClient {0f8fad5b-d9cb-469f-a165-70867728950e}");
            c.Input("softphone-focus false");
            c.Input("softphone-focus true");
            c.Wait("softphoneInFocus", e => e.Is("inFocus", true));
            c.Input("softphone-focus false");
            c.Wait("softphoneInFocus", e => e.Is("inFocus", false));

            // When the SDK closes its stream the client is disconnected and its CurrentUser key removed.
            var key = Path.Combine(c.Machine, "home", ".mono", "registry", "CurrentUser", "software", "fenlario", "sdk",
                "fenlariohidtelephonysdkclients", "{0f8fad5b-d9cb-469f-a165-70867728950e}");
            Assert.True(Directory.Exists(key));
            // The host.log checks come after the exit, since disconnecting and unregistering
            // happen as the run ends.
            c.AssertExit(true, 0);
            c.WaitHost("softphone IsSoftphoneConnected false");
            c.WaitHost("softphone UnregisterClient {0f8fad5b-d9cb-469f-a165-70867728950e}");
            // The key folder is gone once the client is unregistered.
            Assert.False(Directory.Exists(key));
        }

        [Fact]
        public void ReportsSuspendAndResume()
        {
            using var c = new Connector().Start();

            // Power input lines name the mode, and the events report it with a capital first
            // letter.
            c.Input("power suspend");
            c.Input("power resume");

            c.Wait("powerModeChange", e => e.Is("powerMode", "Suspend"));
            c.Wait("powerModeChange", e => e.Is("powerMode", "Resume"));
            c.AssertExit(true, 0);
            // The program unregisters from power events as it shuts down.
            c.WaitHost("power unregistered");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LogsAsEventsWithDebugOnlyWhenEnabled(bool debug)
        {
            using var c = new Connector().Start(debug ? "--enable-debug" : "");

            // A call lock for a Bluetooth id is ignored with a debug line, then warned of as unsupported.
            c.Send(new { action = "requestCallLock", transportId = BleId });
            c.WaitLog("warning", "Received unsupported action: requestCallLock");

            // The snapshot is read after the warning has arrived. The debug line comes before the
            // warning, as the comment above says, so it is present whenever debug is enabled.
            Assert.Equal(debug, c.Events.Any(e => e.Is("level", "debug") && e.Get("message").Contains("non-USB transport ID is ignored: " + BleId)));
        }

        [Fact]
        public void WarnsOfAnUnsupportedActionAndGoesOn()
        {
            using var c = new Connector().Start();

            c.Send(new { action = "frobnicate" });
            // An unknown action only produces a warning.
            c.WaitLog("warning", "Received unsupported action: frobnicate");
            c.Send(new { action = "requestGnpLock", token = "after" });

            // A later action is still handled, so the program kept running after the unknown one.
            c.Wait("responseGnpLock", e => e.Is("token", "after"));
        }
    }
}
