// Tests of the rules the jobs rest on, on the program's own classes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Fenlario.DeviceConnector;
using Fenlario.DeviceConnector.CallControl;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Domain;
using Fenlario.DeviceConnector.Gnp;
using Fenlario.DeviceConnector.Logging;
using Fenlario.DeviceConnector.SystemComm.CallLocking;
using Fenlario.DeviceConnector.Utilities;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbDeviceScanning;
using GNAudio.DeviceApis.UsbHidDevices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Windows.ApplicationModel.Calls;
using Windows.Foundation;
using Xunit;
using static DeviceConnector.Tests.Connector;

namespace DeviceConnector.Tests
{
    /// <summary>
    /// These tests call the program's classes directly, with no process.
    /// </summary>
    public class GnpRuleTests
    {
        /// <summary>
        /// Top-level keys are command ids in hex, and each override is keyed by subcommand. An
        /// override replaces the command's access for that subcommand only.
        /// </summary>
        private const string AllowListJson = @"{
            ""0001"": { ""name"": ""IDENT"", ""access"": ""PublicReadonly"", ""overrides"": { ""0003"": { ""name"": ""KEY"", ""access"": ""Private"" } } },
            ""00A0"": { ""name"": ""SECRET"", ""access"": ""Private"", ""overrides"": { ""000B"": { ""name"": ""OPEN"", ""access"": ""Public"" } } } }";

        [Theory]
        [InlineData(0x0001, 0x0001, Access.PublicReadonly)]
        [InlineData(0x0001, 0x0003, Access.Private)]
        [InlineData(0x00A0, 0x0001, Access.Private)]
        [InlineData(0x00A0, 0x000B, Access.Public)]
        [InlineData(0x0002, 0x0003, Access.Public)]
        public void AllowListGivesACommandsAccessUnlessASubcommandOverridesIt(int command, int subcommand, Access expected)
        {
            // For example, 0x0001/0x0003 hits the KEY override and gives Private. Command 0x0002,
            // which is not in the list, comes out Public per the last row.
            Assert.Equal(expected, AllowList.Parse(AllowListJson).GetAccess(new Subcommand(new Command(command), subcommand)));
        }

        [Theory]
        [InlineData(Access.Public, PacketType.Write, true)]
        [InlineData(Access.PublicReadonly, PacketType.Read, true)]
        [InlineData(Access.PublicReadonly, PacketType.Write, false)]
        [InlineData(Access.PublicReadonly, PacketType.Event, false)]
        [InlineData(Access.Private, PacketType.Read, false)]
        public void AllowListAccessControlLetsReadsThroughReadonlyCommandsOnly(Access access, PacketType type, bool allowed)
        {
            // FixedAllowList gives one access for any subcommand, so only the access and the
            // packet type decide.
            var control = new GnpAllowListAccessControl(new FixedAllowList(access));

            // The packet type is byte 3 of the header that Packet builds.
            Assert.Equal(allowed, control.IsAllowed(Packet(1, (byte)type, 0x0001, 0x0001)));
        }

        [Fact]
        public void GnpLockQueueGrantsInOrderOneAtATimeAndRefusesToReleaseALockNotHeld()
        {
            var events = new Events();
            // Counts how often the queue takes and releases the underlying lock.
            var gnpLock = new CountingLock();
            var queue = new GnpLockQueue(new LogReporter(events), events, gnpLock);
            using var stop = new CancellationTokenSource();
            var loop = queue.Start(stop.Token);
            // The tokens of the grant events, in the order they were published.
            string[] Granted() => events.All.OfType<EventResponseGnpLock>().Select(e => e.Token).ToArray();

            // Releasing before any acquire throws rather than being ignored.
            Assert.Throws<GnpLockNotAcquiredException>(() => queue.ReleaseGnpLock("never"));
            // Each acquire call completes while only "a" has been granted, so acquiring enqueues a
            // request and does not wait for the grant.
            foreach (var token in new[] { "a", "b", "c" }) queue.AcquireGnpLock(token).Wait();
            Eventually(() => Granted().Length == 1);
            // Gives the loop time to grant wrongly before the checks that only "a" holds the lock.
            Thread.Sleep(100);
            Assert.Equal(new[] { "a" }, Granted());
            queue.ReleaseGnpLock("a");
            Eventually(() => Granted().Length == 2);
            // "a" is no longer held once released, so releasing it again throws.
            Assert.Throws<GnpLockNotAcquiredException>(() => queue.ReleaseGnpLock("a"));
            queue.ReleaseGnpLock("b");
            Eventually(() => Granted().Length == 3);

            Assert.Equal(new[] { "a", "b", "c" }, Granted());
            // Three takes and two releases, because "c" still holds the lock.
            Assert.Equal((3, 2), (gnpLock.Takes, gnpLock.Releases));
            stop.Cancel();
            Assert.True(loop.Wait(Connector.Timeout));
            // Cancelling the loop releases the lock that "c" still held.
            Assert.Equal(3, gnpLock.Releases);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DeviceEventHandlerDivertsGnDataToGnpWhileGnpIsOn(bool gnp)
        {
            var board = new FeatureSwitchBoard();
            if (gnp) board.Enable(FeatureName.Gnp);
            var events = new Events();
            var handler = new DeviceEventHandler(board, events, null);
            // Type 4 with one data byte, sent below both as a GN data value and as a parsed GNP
            // packet.
            var packet = Packet(1, 4, 0x0102, 0x0001, 7);

            handler.ValueInputReceived(new DeviceInstanceId("dev"), new InputDataEventArgs(Usage.GnProtocol.GnData, packet));
            handler.ValueInputReceived(new DeviceInstanceId("dev"), new InputDataEventArgs(Usage.Get(0x0C, 0xE0), new byte[] { 1 }));
            handler.GnpPacketReceived(new TransportId("dev"), GnpPacket.Read(packet));

            // With GNP on, the GN data value is not published as hidInput, and only the 0x0C input
            // remains. With it off, both are published in call order.
            Assert.Equal(gnp ? new[] { 0x0C } : new[] { 0xFF00, 0x0C }, events.All.OfType<EventHidInput>().Select(e => e.UsagePage));
            // With GNP on, the three calls produce one gnpInput carrying the packet. With it off,
            // they produce none.
            Assert.Equal(gnp ? new[] { Hex(packet) } : new string[0], events.All.OfType<EventGnpInput>().Select(e => Hex(e.CommandData)));
        }

        /// <summary>
        /// Re-checks every 10 ms and fails through Assert once Connector.Timeout has passed.
        /// </summary>
        private static void Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < Connector.Timeout, "timed out");
                Thread.Sleep(10);
            }
        }
    }

    public class DeviceRuleTests
    {
        [Fact]
        public void TransportIdsAreEqualIgnoringCase()
        {
            // The id differs from the one below only in letter case.
            var usb = UsbTransportId.Parse(@"USB\VID_0B0E&PID_24C8\ab12");
            var plain = new TransportId(@"usb\vid_0b0e&pid_24c8\AB12");

            Assert.True(plain.Equals(usb) && usb.Equals(plain));
            // The dictionary finds the entry, so hashing ignores case the same way equality does.
            Assert.True(new Dictionary<TransportId, int> { [usb] = 1 }.ContainsKey(plain));
            Assert.False(plain.Equals(new TransportId(@"USB\VID_0B0E&PID_24C8\AB13")));
            Assert.False(plain.Equals(null));
        }

        [Fact]
        public void HidDescriptorListsEveryCapabilityOfEveryCollection()
        {
            // The second item of the first collection is a relative output, to show that ValueType
            // follows the absolute flag.
            var device = InProcessMachine.Hid("DESC01",
                new { usagePage = 0x0B, usage = 5, path = "p1", items = new object[] { Item("input", 0x20, true, 2), new { report = "output", usagePage = 0x0C, usage = 0xE1, size = 3, absolute = false } } },
                new { usagePage = 0xFF00, usage = 1, path = "p2", items = new[] { Item("feature", 1, false, 64) } });

            var descriptor = HidDescriptor.For(device.TopLevelCollections);

            // Units are listed per collection, in collection order and then item order.
            Assert.Equal(new[] { "Input 11:32 Absolute 1", "Output 12:225 Relative 3", "Feature 65280:1 Absolute 64" },
                descriptor.Select(u => $"{u.ReportType} {u.Usage.UsagePage.Id}:{u.Usage.Id} {u.ValueType} {u.ReportSize}"));
            // Support comes from the page 0xFF00 collection; without it, as the second check
            // shows, there is none.
            Assert.True(descriptor.HasGnpSupport());
            Assert.False(HidDescriptor.For(device.TopLevelCollections.Take(1)).HasGnpSupport());
        }

        /// <summary>
        /// The GN data output report here is 8 bytes. A command is cut into 8-byte reports, the
        /// last one carrying the remainder: 20 bytes gives 8, 8 and 4.
        /// </summary>
        [Theory]
        [InlineData(3, "3")]
        [InlineData(16, "8 8")]
        [InlineData(20, "8 8 4")]
        public void UsbHidDeviceSplitsACommandIntoReportsOfTheGnDataSize(int length, string reportSizes)
        {
            // A different serial for each row, so each row's host.log lines can be picked out by
            // it.
            var serial = "SPLIT" + length;
            var hid = InProcessMachine.Hid(serial, new { usagePage = 0xFF00, usage = 1, path = "p", items = new[] { Item("output", 1, false, 8) } });
            var events = new Events();
            var device = new Fenlario.DeviceConnector.Devices.UsbHidDevice(new DeviceEventHandler(new FeatureSwitchBoard(), events, null), new LogReporter(events), hid, HidDescriptor.For(hid.TopLevelCollections));
            var command = Enumerable.Range(1, length).Select(i => (byte)i).ToArray();

            device.SendCommand(command).Wait();

            // The last space-separated field of a host.log output line is the report in hex, and
            // half its length is the byte count.
            var reports = InProcessMachine.HostLog().Where(l => l.Contains(serial)).Select(l => l.Split(' ').Last()).ToArray();
            Assert.Equal(reportSizes, string.Join(" ", reports.Select(r => r.Length / 2)));
            // The reports joined in log order equal the whole command, so the pieces are written
            // in order with nothing added.
            Assert.Equal(Hex(command), string.Concat(reports));
        }
    }

    public class RunRuleTests
    {
        [Fact]
        public async Task AFailureOfTheAwaitedWorkReachesTheCaller()
        {
            var failing = Task.FromException(new IOException());

            // MeasureAsync hands the awaited work's exception to its caller.
            await Assert.ThrowsAsync<IOException>(() => new LogReporter(new Events()).MeasureAsync("Initial device scan", () => failing));
            // One failing task out of two makes WhenAllOrCancelled throw that task's exception
            // when the token is never cancelled.
            await Assert.ThrowsAsync<IOException>(() => new[] { Task.CompletedTask, failing }.WhenAllOrCancelled(CancellationToken.None));
        }
    }

    public class CallRuleTests
    {
        public static IEnumerable<object[]> StateOperations()
        {
            // The operations each state refuses. Every state is paired with all five operations,
            // giving 20 rows; for example, idle with end is refused, while active with end is
            // allowed.
            var refused = new Dictionary<string, string> { ["idle"] = "accept reject end hold resume", ["incoming"] = "hold resume", ["active"] = "accept reject resume", ["held"] = "accept reject hold" };
            return from state in refused.Keys
                from operation in new[] { "accept", "reject", "end", "hold", "resume" }
                select new object[] { state, operation, refused[state].Split(' ').Contains(operation) };
        }

        [Theory]
        [MemberData(nameof(StateOperations))]
        public void CallStatesRefuseWhatTheyCannotDo(string state, string operation, bool refused)
        {
            var call = new FakeCall();
            var context = new CallContext(new DeviceCallId(new TransportId("t"), "c"), new Events());
            // The context starts idle, and the setters move it into the state under test.
            if (state == "incoming") context.SetStateToIncomingCall(call);
            if (state == "active") context.SetStateToActive(call);
            if (state == "held") context.SetStateToOnHold(call);
            Action act = operation switch
            {
                "accept" => () => context.AcceptIncomingCall().GetAwaiter().GetResult(),
                "reject" => context.RejectIncomingCall,
                "end" => context.End,
                "hold" => context.Hold,
                _ => context.Resume
            };

            var error = Record.Exception(act);

            if (refused)
            {
                Assert.IsType<InvalidCallStateException>(error);
                // A refused operation notifies the call of nothing.
                Assert.Empty(call.Notified);
            }
            else
            {
                Assert.Null(error);
                var notified = new Dictionary<string, string> { ["accept"] = "accepted", ["reject"] = "ended", ["end"] = "ended", ["hold"] = "held", ["resume"] = "active" };
                // An allowed operation sends exactly one notification. Reject and end both end the
                // call.
                Assert.Equal(new[] { notified[operation] }, call.Notified);
            }
        }

        [Theory]
        [InlineData(0, 120)]
        [InlineData(121, 120)]
        [InlineData(4, 5)]
        [InlineData(30, 30)]
        public void CoordinatorAdapterKeepsTheRingTimeoutBetween5And120Seconds(int seconds, int expected)
        {
            // A distinct context per row. The adapter writes the clamped timeout back into the
            // options object.
            var options = new IncomingVoipPhoneCallOptions { Context = "ring" + seconds, RingTimeout = TimeSpan.FromSeconds(seconds) };

            new VoipCallCoordinatorAdapter(VoipCallCoordinator.GetDefault()).RequestNewIncomingCallWithOptions(options);

            // The timeout is clamped to between 5 and 120 seconds, but 0 becomes 120 rather than
            // 5, as the first row shows.
            Assert.Equal(TimeSpan.FromSeconds(expected), options.RingTimeout);
        }

        [Theory]
        [InlineData("free")]
        [InlineData("held elsewhere")]
        [InlineData("failing")]
        public void CallLockIsKeptAndReleasedOnlyWhenTaken(string state)
        {
            var callLock = new FakeCallLock(state);
            var events = new Events();
            var management = new CallLockManagement(new FakeCallLockFactory(callLock), events);
            var id = UsbTransportId.Parse(HeadsetId);
            var free = state == "free";

            // Only a Take that returns true counts as acquired. In the failing case the
            // IOException from Take does not escape TryAcquireCallLock.
            Assert.Equal(free, management.TryAcquireCallLock(id, new DevicePath("p")));
            // A lock that was not taken is disposed straight away.
            Assert.Equal(!free, callLock.Disposed);
            // Releasing an id that holds no lock neither calls Release nor publishes an event.
            management.ReleaseCallLock(id);

            Assert.Equal(free, callLock.Released);
            Assert.Equal(free ? 1 : 0, events.All.OfType<EventCallLockReleased>().Count());
        }
    }

    /// <summary>
    /// Records published events in order. It is a concurrent queue because the lock queue's loop
    /// publishes from another thread.
    /// </summary>
    internal sealed class Events : IEventPublisher
    {
        public readonly ConcurrentQueue<EventBase> All = new ConcurrentQueue<EventBase>();

        public Task Publish(EventBase connectorEvent)
        {
            All.Enqueue(connectorEvent);
            return Task.CompletedTask;
        }
    }

    internal sealed class FixedAllowList : IAllowList
    {
        private readonly Access access;

        public FixedAllowList(Access access) => this.access = access;

        public Access GetAccess(Subcommand subcommand) => access;
    }

    /// <summary>
    /// Interlocked, because the queue's loop takes and releases the lock on another thread while
    /// the test reads the counts.
    /// </summary>
    internal sealed class CountingLock : IGnpLock
    {
        public int Takes;
        public int Releases;

        public void Take() => Interlocked.Increment(ref Takes);
        public void Release() => Interlocked.Increment(ref Releases);
        public void Dispose() { }
    }

    internal sealed class FakeCallLock : ICallLock
    {
        private readonly string state;

        public FakeCallLock(string state) => this.state = state;

        public bool Released { get; private set; }
        public bool Disposed { get; private set; }

        /// <summary>
        /// "failing" throws, "free" returns true, and any other state returns false.
        /// </summary>
        public bool Take() => state == "failing" ? throw new IOException() : state == "free";
        public void Release() => Released = true;
        public void Dispose() => Disposed = true;
    }

    internal sealed class FakeCallLockFactory : ICallLockFactory
    {
        private readonly ICallLock callLock;

        public FakeCallLockFactory(ICallLock callLock) => this.callLock = callLock;

        /// <summary>
        /// Hands out the same lock for any path, so the test can inspect it afterwards.
        /// </summary>
        public ICallLock CreateCallLock(DevicePath devicePath) => callLock;
    }

#pragma warning disable CS0067 // The call states subscribe to the headset's requests; these tests raise none.
    internal sealed class FakeCall : IPhoneCall
    {
        /// <summary>
        /// Notification names in call order, as the call state tests expect them.
        /// </summary>
        public readonly List<string> Notified = new List<string>();

        public event TypedEventHandler<IPhoneCall, CallAnswerEventArgs> AnswerRequested;
        public event TypedEventHandler<IPhoneCall, CallRejectEventArgs> RejectRequested;
        public event TypedEventHandler<IPhoneCall, CallStateChangeEventArgs> EndRequested;
        public event TypedEventHandler<IPhoneCall, CallStateChangeEventArgs> ResumeRequested;
        public event TypedEventHandler<IPhoneCall, CallStateChangeEventArgs> HoldRequested;

        public ScopedObservable<Unit> WaitForFirstEvent(string eventName) => null;
        public void NotifyCallAccepted(VoipPhoneCallMedia media) => Notified.Add("accepted");
        public void NotifyCallActive() => Notified.Add("active");
        public void NotifyCallEnded() => Notified.Add("ended");
        public void NotifyCallHeld() => Notified.Add("held");
    }
#pragma warning restore CS0067

    /// <summary>The stand-ins' simulated machine inside the test process, for rules that need a HID device's descriptor.</summary>
    internal static class InProcessMachine
    {
        /// <summary>
        /// Created once per test process, under a name keyed by process id. STUB_MACHINE is set
        /// process-wide, so the device scanner in this process reads this folder. The folder is
        /// deleted when the app domain unloads.
        /// </summary>
        private static readonly Lazy<string> Folder = new Lazy<string>(() =>
        {
            var folder = Path.Combine(Path.GetTempPath(), "dc-tests", "in-process-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(Path.Combine(folder, "devices"));
            Environment.SetEnvironmentVariable("STUB_MACHINE", folder);
            AppDomain.CurrentDomain.DomainUnload += (_, _) => Directory.Delete(folder, true);
            return folder;
        });

        /// <summary>
        /// The device file is named after the serial, so each distinct serial adds its own device.
        /// found stays null unless the scanner raises the add event for this id before Start
        /// returns.
        /// </summary>
        public static IUsbHidDevice Hid(string serial, params object[] collections)
        {
            var id = @"USB\VID_0B0E&PID_24C8\" + serial;
            var file = new { kind = "hid", id, name = "Rule Headset", vendorId = 0x0B0E, productId = 0x24C8, serialNumber = serial, collections };
            File.WriteAllText(Path.Combine(Folder.Value, "devices", serial + ".json"), JsonSerializer.Serialize(file));
            var scanner = new ServiceCollection().AddUsbDeviceScanner(new DeviceScannerConfiguration(VendorId.Fenlario))
                .BuildServiceProvider().GetRequiredService<IUsbDeviceScanner>();
            UsbHidDeviceInfo found = null;
            scanner.UsbHidDeviceAdded += (_, e) => found = e.Device.DeviceInstanceId.Value == id ? e.Device : found;
            scanner.Start();
            return new GNAudio.DeviceApis.UsbHidDevices.UsbHidDevice(NullLogger.Instance, found);
        }

        /// <summary>
        /// Reads the whole file. File.ReadAllLines throws if host.log has not been written yet.
        /// </summary>
        public static string[] HostLog() => File.ReadAllLines(Path.Combine(Folder.Value, "host.log"));
    }
}
