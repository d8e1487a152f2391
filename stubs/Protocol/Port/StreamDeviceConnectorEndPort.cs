// Stand-in for the SDK protocol package's StreamDeviceConnectorEndPort: the program's end of the SDK channel.
// Actions come in on standard input and events go out on standard output, one JSON object a line; the member
// "action" or "event" names the class (see ProtocolJson.NameOf).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Port
{
    public class StreamDeviceConnectorEndPort : IStreamProtocolPort<ActionBase, EventBase>
    {
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly object writeLock = new object();

        public StreamDeviceConnectorEndPort()
        {
            input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n" };

            // Standard output carries events only: anything else written to the console goes to standard error.
            Console.SetOut(Console.Error);
        }

        /// <summary>Reads on a thread of its own (not a pool thread, which Mono waits for at exit).</summary>
        public Task<ActionBase> Read(CancellationToken token)
        {
            return Task.Factory.StartNew(() =>
            {
                string line;
                do
                {
                    line = input.ReadLine() ?? throw new OtherEndClosedStreamException();
                } while (string.IsNullOrWhiteSpace(line));

                return ProtocolJson.ReadAction(line);
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public Task Write(EventBase message)
        {
            var line = JsonSerializer.Serialize(message, message.GetType(), ProtocolJson.Options);
            lock (writeLock)
            {
                output.WriteLine(line);
                output.Flush();
            }

            return Task.CompletedTask;
        }
    }

    internal static class ProtocolJson
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() }
        };

        // Every concrete action class of this assembly, by its name on the wire.
        private static readonly Dictionary<string, Type> ActionTypes = typeof(ActionBase).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(ActionBase)) && !t.IsAbstract)
            .ToDictionary(NameOf, StringComparer.OrdinalIgnoreCase);

        /// <summary>The class name less its Action/Event prefix or suffix, in camelCase: ActionHidOutput is hidOutput.</summary>
        public static string NameOf(Type type)
        {
            var name = Regex.Replace(type.Name, "^(Action|Event)|(Action|Event)$", "");
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>The action a line holds; a plain ActionBase named by the line's action, or by the line itself if unreadable.</summary>
        public static ActionBase ReadAction(string line)
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                var name = document.RootElement.GetProperty("action").GetString();
                return ActionTypes.TryGetValue(name, out var type)
                    ? (ActionBase)document.RootElement.Deserialize(type, Options)
                    : new ActionBase { Action = name };
            }
            catch (Exception)
            {
                return new ActionBase { Action = line };
            }
        }
    }
}
