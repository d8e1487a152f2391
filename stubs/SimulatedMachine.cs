// Stand-in helper: the simulated machine that every managed stand-in reads and writes. It is the folder
// named by STUB_MACHINE (see the README): devices/*.json, the tester's input lines, host.log and
// audio-endpoints. Unset or missing, the machine is empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Stubs
{
    internal sealed class DeviceFile
    {
        public string Kind { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string SerialNumber { get; set; }
        public string ContainerId { get; set; }
        public string Address { get; set; }
        public bool CallControl { get; set; }
        public List<CollectionFile> Collections { get; set; } = new List<CollectionFile>();
    }

    internal sealed class CollectionFile
    {
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        public string Path { get; set; }
        public List<ItemFile> Items { get; set; } = new List<ItemFile>();
    }

    internal sealed class ItemFile
    {
        public string Report { get; set; }
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        public bool Switch { get; set; }
        public int Size { get; set; }
        public bool Absolute { get; set; }
    }

    internal static class SimulatedMachine
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        private static readonly object Sync = new object();
        private static readonly List<KeyValuePair<string, Action<string[]>>> InputHandlers = new List<KeyValuePair<string, Action<string[]>>>();
        private static readonly List<Action<DeviceFile, bool>> DeviceWatchers = new List<Action<DeviceFile, bool>>();
        private static Dictionary<string, DeviceFile> knownDevices;
        private static long inputOffset;
        private static Timer poller;

        public static string Folder => Environment.GetEnvironmentVariable("STUB_MACHINE") ?? "";

        private static string PathOf(string name) => Path.Combine(Folder, name);

        static SimulatedMachine()
        {
            // Input lines are read from the ones added after the stand-ins started.
            var input = PathOf("input");
            inputOffset = Folder.Length > 0 && File.Exists(input) ? new FileInfo(input).Length : 0;
        }

        /// <summary>The devices attached now, one a file in devices/.</summary>
        public static IReadOnlyList<DeviceFile> Devices() => ReadDevices().Values.ToList();

        /// <summary>Calls <paramref name="handler"/> with the words of each new input line whose first word is <paramref name="word"/>.</summary>
        public static void OnInput(string word, Action<string[]> handler)
        {
            lock (Sync)
            {
                InputHandlers.Add(new KeyValuePair<string, Action<string[]>>(word, handler));
                StartPolling();
            }
        }

        /// <summary>Calls <paramref name="watcher"/> with (device, true) for each device file that comes and (device, false) for each that goes.</summary>
        public static void WatchDevices(Action<DeviceFile, bool> watcher)
        {
            lock (Sync)
            {
                knownDevices ??= ReadDevices();
                DeviceWatchers.Add(watcher);
                StartPolling();
            }
        }

        /// <summary>Appends what the program asked of the devices and the OS to host.log.</summary>
        public static void Log(string line)
        {
            if (Folder.Length == 0 || !Directory.Exists(Folder)) return;
            lock (Sync)
            {
                File.AppendAllText(PathOf("host.log"), line + "\n");
            }
        }

        public static string Hex(byte[] data) => data == null ? "" : BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();

        public static byte[] FromHex(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        private static void StartPolling()
        {
            poller ??= new Timer(_ => Poll(), null, 100, 100);
        }

        private static void Poll()
        {
            if (!Monitor.TryEnter(poller)) return;
            try
            {
                PollDevices();
                PollInput();
            }
            catch (IOException)
            {
                // A file being written; read it on the next round.
            }
            finally
            {
                Monitor.Exit(poller);
            }
        }

        private static void PollDevices()
        {
            Action<DeviceFile, bool>[] watchers;
            Dictionary<string, DeviceFile> before;
            Dictionary<string, DeviceFile> now = ReadDevices();
            lock (Sync)
            {
                if (knownDevices == null) return;
                watchers = DeviceWatchers.ToArray();
                before = knownDevices;
                knownDevices = now;
            }

            foreach (var gone in before.Where(d => !now.ContainsKey(d.Key)))
            {
                Array.ForEach(watchers, w => w(gone.Value, false));
            }
            foreach (var come in now.Where(d => !before.ContainsKey(d.Key)))
            {
                Array.ForEach(watchers, w => w(come.Value, true));
            }
        }

        private static void PollInput()
        {
            var input = PathOf("input");
            if (Folder.Length == 0 || !File.Exists(input)) return;

            string text;
            using (var stream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (stream.Length <= inputOffset) return;
                stream.Position = inputOffset;
                var buffer = new byte[stream.Length - inputOffset];
                var read = stream.Read(buffer, 0, buffer.Length);
                var end = Array.LastIndexOf(buffer, (byte)'\n', read - 1);
                if (end < 0) return;
                inputOffset += end + 1;
                text = Encoding.UTF8.GetString(buffer, 0, end + 1);
            }

            KeyValuePair<string, Action<string[]>>[] handlers;
            lock (Sync)
            {
                handlers = InputHandlers.ToArray();
            }

            foreach (var line in text.Split('\n'))
            {
                var words = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                foreach (var handler in handlers.Where(h => h.Key == words[0]))
                {
                    try
                    {
                        handler.Value(words);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"stand-in: input line '{line.Trim()}' failed: {e.Message}");
                    }
                }
            }
        }

        private static Dictionary<string, DeviceFile> ReadDevices()
        {
            var result = new Dictionary<string, DeviceFile>();
            var folder = PathOf("devices");
            if (Folder.Length == 0 || !Directory.Exists(folder)) return result;

            foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    result[file] = JsonSerializer.Deserialize<DeviceFile>(File.ReadAllText(file), JsonOptions);
                }
                catch (JsonException)
                {
                    // Half written: it attaches once it is whole.
                }
            }
            return result;
        }
    }
}
