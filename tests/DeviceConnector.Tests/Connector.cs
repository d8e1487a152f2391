// Test harness: the program started as the SDK starts it (JSON lines on stdin/stdout), on a simulated machine of its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit.Sdk;

namespace DeviceConnector.Tests
{
    public sealed class Connector : IDisposable
    {
        /// <summary>
        /// Device instance id of the headset that Headset() builds. The tests match attach, detach,
        /// hidInput and host.log lines against it, so it must stay equal to the id inside
        /// Headset().
        /// </summary>
        public const string HeadsetId = @"USB\VID_0B0E&PID_24C8\HS0001";
        public const string BleId = @"BTHLE\DEV_00112233AA01";
        /// <summary>
        /// Shared by Headset() and the audio endpoint line of WithHeadsetMic, so the microphone and
        /// the headset carry the same container id.
        /// </summary>
        public const string ContainerId = "5c1f3d1e-8f0e-4a7e-9b51-3a2d6c0e7f10";
        public const string MicId = "mic-headset";
        /// <summary>
        /// Bounds each Wait and WaitHost poll and the join of the reader thread. The rule tests use
        /// it for their own waits too.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        // Mono 6.8 now and then takes up to a minute to end a process after Main returns (a parked thread-pool worker).
        private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Actions are sent with camel-case member names. Add serializes device files without this
        /// policy, so their member names stay exactly as written in the anonymous objects.
        /// </summary>
        private static readonly JsonSerializerOptions Camel = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        /// <summary>
        /// Holds every stdout line in the order it arrived, including lines that are not JSON. The
        /// reader thread appends while the test thread searches, so every access takes a lock on
        /// this list.
        /// </summary>
        private readonly List<JsonElement> events = new List<JsonElement>();
        /// <summary>
        /// Indexes into events that Wait has already returned, so each Wait consumes a different
        /// event. The indexes stay valid because events only ever grows.
        /// </summary>
        private readonly HashSet<int> taken = new HashSet<int>();
        /// <summary>
        /// Same as taken, but for line indexes of host.log, which is re-read on every poll.
        /// </summary>
        private readonly HashSet<int> takenLog = new HashSet<int>();
        /// <summary>
        /// Collects stderr lines from the process's ErrorDataReceived callback, under a lock. It is
        /// only read when building a failure message.
        /// </summary>
        private readonly StringBuilder stderr = new StringBuilder();
        private Process process;
        private Thread reader;

        /// <summary>
        /// Each instance gets its own folder under the temp path at dc-tests/&lt;guid&gt;, so tests
        /// running in parallel never share devices, input, registry or home. The input file is
        /// created empty here, so Input only ever appends to it.
        /// </summary>
        public Connector()
        {
            Machine = Path.Combine(Path.GetTempPath(), "dc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Machine, "devices"));
            Directory.CreateDirectory(Path.Combine(Machine, "home"));
            File.WriteAllText(Path.Combine(Machine, "input"), "");
        }

        public string Machine { get; }

        public List<JsonElement> Events
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the reader
            // thread keeps adding events.
            get { lock (events) return events.ToList(); }
        }

        /// <summary>
        /// Reads the whole file on every call. It returns an empty array until the program has
        /// written host.log.
        /// </summary>
        public string[] HostLog => File.Exists(PathOf("host.log")) ? File.ReadAllLines(PathOf("host.log")) : new string[0];

        /// <summary>The program's folder: src/bin/&lt;Configuration&gt;/net48, else the test output it is copied to.</summary>
        public static string ProgramFolder
        {
            get
            {
                // The folder the test assembly was loaded from, taken from its CodeBase URI. For
                // example, .../tests/X/bin/Debug/net48.
                var output = new DirectoryInfo(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath));
                // Walks from that folder up to the root. At each level it tries
                // <level>/src/bin/<configuration>/net48, where the configuration is the output
                // folder's parent name (Debug in the example). The first folder that holds
                // DeviceConnector.exe wins.
                for (var d = output; d != null; d = d.Parent)
                {
                    var built = Path.Combine(d.FullName, "src", "bin", output.Parent.Name, "net48");
                    if (File.Exists(Path.Combine(built, "DeviceConnector.exe"))) return built;
                }
                // No built program was found up the tree, so the copy beside the test assembly is
                // used.
                return output.FullName;
            }
        }

        /// <summary>
        /// Writes the file as .tmp and then renames it to .json, so the program never reads a
        /// half-written device file. File.Move throws if the .json already exists, so calling Add
        /// twice with the same name needs a Remove in between.
        /// </summary>
        public Connector Add(string name, object device)
        {
            var file = Path.Combine(Machine, "devices", name);
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(device));
            File.Move(file + ".tmp", file + ".json");
            return this;
        }

        /// <summary>
        /// Takes the same name as Add, without the extension. File.Delete does not throw when the
        /// file is already gone.
        /// </summary>
        public void Remove(string name) => File.Delete(Path.Combine(Machine, "devices", name + ".json"));

        public Connector WithHeadsetMic()
        {
            // Overwrites the endpoints file with one tab-separated line: endpoint id, name and
            // container id.
            File.WriteAllText(PathOf("audio-endpoints"), $"{MicId}\tHeadset Microphone\t{ContainerId}\n");
            return this;
        }

        public Connector WithOtherAppInstalled()
        {
            // Creates the key as folders under the machine's registry, which MONO_REGISTRY_PATH
            // points at in Start. This must run before Start, because the ready event reports
            // whether the key exists.
            Directory.CreateDirectory(Path.Combine(Machine, "registry", "LocalMachine", "software", "wow6432node", "fenlario", "direct"));
            return this;
        }

        /// <summary>Starts the program and waits for its initial device scan to complete.</summary>
        public Connector Start(params string[] args)
        {
            // The arguments are joined with single spaces and no quoting. Tests that pass ""
            // therefore add only a trailing space.
            var folder = ProgramFolder;
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "DeviceConnector.exe")}\" {string.Join(" ", args)}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = folder
            };
            // Tells the program which machine folder to use for its devices, input and host.log.
            info.EnvironmentVariables["STUB_MACHINE"] = Machine;
            // Native libraries next to the exe are found first.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = folder;
            // Mono keeps its LocalMachine registry under this folder.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Machine, "registry");
            // Mono keeps the CurrentUser registry under HOME/.mono/registry, where HostJobTests
            // looks for the softphone key.
            info.EnvironmentVariables["HOME"] = Path.Combine(Machine, "home");
            process = Process.Start(info);
            // The handler is attached before BeginErrorReadLine so no stderr line is lost.
            process.ErrorDataReceived += (_, e) => { lock (stderr) stderr.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            // A background thread, so a program that never closes stdout cannot keep the test
            // process alive.
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
            // This Wait consumes the deviceScanComplete event. A later Wait for it will not find
            // it, but Events still contains it.
            Wait("deviceScanComplete");
            return this;
        }

        public void Send(object action)
        {
            // One action per line. Flush makes the program see the action now rather than when the
            // buffer fills.
            process.StandardInput.WriteLine(JsonSerializer.Serialize(action, Camel));
            process.StandardInput.Flush();
        }

        /// <summary>Appends a line to the machine's input: what a device or the OS does.</summary>
        public void Input(string line) => File.AppendAllText(PathOf("input"), line + "\n");

        /// <summary>Waits for an event not matched before, named <paramref name="name"/> and matching <paramref name="match"/>.</summary>
        public JsonElement Wait(string name, Func<JsonElement, bool> match = null)
        {
            return Poll(() =>
            {
                lock (events)
                {
                    // Picks the lowest index that is not yet taken, has the given event name and
                    // passes match. With events [ready, attach A, attach B], two calls to
                    // Wait("attach") return A and then B.
                    var i = Enumerable.Range(0, events.Count).Where(n => !taken.Contains(n) && events[n].Get("event") == name && (match == null || match(events[n]))).DefaultIfEmpty(-1).First();
                    // The nullable cast lets Poll test for "not found yet" with a struct result.
                    if (i < 0) return (JsonElement?)null;
                    // Marked as taken inside the same lock, so two Waits can never return the same
                    // event.
                    taken.Add(i);
                    return events[i];
                }
            }, $"event {name}").Value;
        }

        /// <summary>
        /// The level must match exactly; the message only needs to contain the text.
        /// </summary>
        public JsonElement WaitLog(string level, string text) => Wait("log", e => e.Get("level") == level && e.Get("message").Contains(text));

        /// <summary>Waits for a host.log line, not matched before, that contains <paramref name="text"/>.</summary>
        public string WaitHost(string text)
        {
            return Poll(() =>
            {
                var lines = HostLog;
                // Same rule as Wait: the first line not yet taken that contains the text.
                var i = Enumerable.Range(0, lines.Length).Where(n => !takenLog.Contains(n) && lines[n].Contains(text)).DefaultIfEmpty(-1).First();
                if (i < 0) return null;
                takenLog.Add(i);
                return lines[i];
            }, $"host.log line '{text}'");
        }

        /// <summary>Closes standard input (unless told not to), waits for the end and fails unless the exit code is one of <paramref name="codes"/>.</summary>
        public void AssertExit(bool closeInput, params int[] codes)
        {
            // Closing stdin is how the program learns that the SDK has gone. Pass false when the
            // exit should come from something else, such as a signal.
            if (closeInput) process.StandardInput.Close();
            // Uses ExitTimeout, not Timeout, to allow for a slow process end after Main returns.
            if (!process.WaitForExit((int)ExitTimeout.TotalMilliseconds)) throw Failure("Timed out waiting for the program to exit");
            // Lets the reader drain the rest of stdout, so failure messages and later Waits see
            // the final events. The result of the join is ignored.
            reader.Join(Timeout);
            if (!codes.Contains(process.ExitCode)) throw Failure($"The program exited with {process.ExitCode}");
        }

        /// <summary>
        /// Sends SIGINT through the kill command. It waits for kill to finish, not for the program
        /// to exit.
        /// </summary>
        public void Interrupt() => Process.Start("kill", $"-INT {process.Id}").WaitForExit();

        public void Dispose()
        {
            try
            {
                // Only a program still running is killed, with at most 5 seconds to die, before
                // its folder is deleted.
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                // Any exception in the kill or the delete is swallowed, so cleanup never fails a
                // test.
                Directory.Delete(Machine, true);
            }
            catch (Exception)
            {
                // Already gone.
            }
        }

        private string PathOf(string name) => Path.Combine(Machine, name);

        /// <summary>
        /// Runs until stdout reaches end of file, that is, until the program has closed it or
        /// ended.
        /// </summary>
        private void Read()
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                JsonElement e;
                try
                {
                    // Clone makes the element independent of its JsonDocument, which is never
                    // disposed or kept here.
                    e = JsonDocument.Parse(line).RootElement.Clone();
                }
                catch (JsonException)
                {
                    // A line that is not JSON is wrapped as {"event":"notJson","line":...}. It
                    // then shows up in failure messages but never matches a real event name.
                    e = JsonDocument.Parse(JsonSerializer.Serialize(new { @event = "notJson", line })).RootElement.Clone();
                }
                lock (events) events.Add(e);
            }
        }

        private T Poll<T>(Func<T> find, string what)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < Timeout)
            {
                // Whether the program has ended is read before find. If it had ended and the
                // reader had drained stdout, this last find has already seen every line, so
                // breaking out cannot miss an event.
                var ended = process != null && process.HasExited && !reader.IsAlive;
                var found = find();
                if (found != null) return found;
                if (ended) break;
                // Checks again every 20 ms until Timeout.
                Thread.Sleep(20);
            }
            // Reached both on timeout and when the program ended without the awaited item.
            throw Failure("Timed out waiting for " + what);
        }

        private Exception Failure(string what)
        {
            // The failure carries every event, host.log and stderr, so a failed test shows what
            // the program did.
            lock (stderr) return new XunitException($"{what}.\nEvents:\n{string.Join("\n", Events)}\nhost.log:\n{string.Join("\n", HostLog)}\nstderr:\n{stderr}");
        }

        // Device files (see the README's stand-ins part) and GNP packets.

        public static object Item(string report, int usage, bool isSwitch, int size, int usagePage = 0) =>
            new { report, usagePage, usage, @switch = isSwitch, size, absolute = true };

        /// <summary>
        /// The first collection's feature item (page 0x0B, usage 0x9E) is what the HID feature
        /// tests address as 11/158. The second collection, page 0xFF00 usage 1 with 64-byte input
        /// and output, is the path GNP packets travel, and the descriptor rule test shows GNP
        /// support depends on it.
        /// </summary>
        public static object Headset() => new
        {
            kind = "hid", id = HeadsetId, name = "Test Headset", vendorId = 0x0B0E, productId = 0x24C8, serialNumber = "HS0001",
            containerId = ContainerId, callControl = true,
            collections = new object[]
            {
                new
                {
                    usagePage = 0x0B, usage = 0x05, path = "hid#col01",
                    items = new[]
                    {
                        Item("input", 0x20, true, 1), Item("output", 0x09, true, 1, 0x08), Item("feature", 0x9E, true, 1),
                        Item("input", 0xE0, false, 2, 0x0C), Item("output", 0xE1, false, 2, 0x0C)
                    }
                },
                new { usagePage = 0xFF00, usage = 1, path = "hid#col02", items = new[] { Item("input", 1, false, 64), Item("output", 1, false, 64) } }
            }
        };

        /// <summary>
        /// A non-HID device file. The serial may be null, and the address is only set for classic
        /// Bluetooth.
        /// </summary>
        public static object Device(string kind, string id, string serial, int productId, string address = null) =>
            new { kind, id, name = "Test " + kind, vendorId = 0x0B0E, productId, serialNumber = serial, address };

        /// <summary>
        /// Builds a ten-byte header followed by the data: two fixed bytes, id, type, command low
        /// then high, subcommand low then high, the data length as one byte, and a zero. For
        /// example, Packet(4, 2, 0x0100, 0x0001, 1, 2, 3) gives 10 01 04 02 00 01 01 00 03 00 01 02
        /// 03.
        /// </summary>
        public static byte[] Packet(byte id, byte type, int command, int subcommand, params byte[] data) =>
            new byte[] { 0x10, 0x01, id, type, (byte)command, (byte)(command >> 8), (byte)subcommand, (byte)(subcommand >> 8), (byte)data.Length, 0 }
                .Concat(data).ToArray();

        /// <summary>
        /// Lowercase hex with no separators, the form used in host.log lines and in Input lines.
        /// </summary>
        public static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    public static class JsonElementExtensions
    {
        /// <summary>A member as text (a string as is, else its JSON), or null when it is absent.</summary>
        public static string Get(this JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;

        /// <summary>
        /// Renders value the way System.Text.Json writes it: byte arrays as base64, bools as true
        /// or false, anything else through ToString. So Is("productId", 0x24C8) compares against
        /// the text "9416". Value must not be null, so a missing serial is compared as "".
        /// </summary>
        public static bool Is(this JsonElement e, string name, object value) =>
            e.Get(name) == (value is byte[] b ? Convert.ToBase64String(b) : value is bool f ? (f ? "true" : "false") : value.ToString());
    }
}
