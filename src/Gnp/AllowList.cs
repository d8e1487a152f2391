/*
 * Maps each GNP command id to a required access level, with per-subcommand overrides, built from
 * JSON whose object keys are hex ids. LoadFrom reads a file and hands the text to Parse, which
 * deserialises it into DTOs and converts every key to an integer. GetAccess then resolves a
 * packet's subcommand against that table, and commands missing from the table resolve to Public.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GNAudio.DeviceApis.GnProtocol;

namespace Fenlario.DeviceConnector.Gnp
{
    public class CommandAccess
    {
        public CommandAccess(Access defaultAccess, Dictionary<int, Access> overrides)
        {
            this.DefaultAccess = defaultAccess;
            this.Overrides = overrides;
        }

        public Access DefaultAccess { get; }

        public Dictionary<int, Access> Overrides { get; }
    }

    class AllowList : IAllowList
    {
        private readonly Dictionary<int, CommandAccess> commands;

        public AllowList(Dictionary<int, CommandAccess> commands)
        {
            this.commands = commands;
        }

        public static AllowList LoadFrom(string filename)
        {
            var content = File.ReadAllText(filename);
            return Parse(content);
        }

        public static AllowList Parse(string content)
        {
            // Property names match regardless of case, and access levels are read as enum names
            // from JSON strings.
            var commandAccesses = JsonSerializer.Deserialize<Dictionary<string, AllowListData.CommandAccessDto>>(content,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter() }
                });
            // Keys are parsed as bare hex digits, so "1A" becomes 26, and a "0x" prefix is
            // rejected by HexNumber and throws. Two keys that parse to the same number, such as
            // "1a" and "1A", make ToDictionary throw.
            var commands = commandAccesses.ToDictionary(p => Int32.Parse(p.Key, NumberStyles.HexNumber),
                p => new CommandAccess(
                    p.Value.Access,
                    p.Value.Overrides.ToDictionary(c => Int32.Parse(c.Key, NumberStyles.HexNumber),
                        d => d.Value.Access)
                )
            );
            return new AllowList(commands);
        }

        /// <summary>
        /// Example: command 0x1A has default PublicReadonly and override "03": Public. Subcommand 3
        /// of 0x1A yields Public, subcommand 4 yields PublicReadonly, and any subcommand of an
        /// unlisted command yields Public.
        /// </summary>
        public Access GetAccess(Subcommand subcommand)
        {
            if (!commands.ContainsKey(subcommand.Command.Id))
            {
                return Access.Public;
            }

            var commandAccess = commands[subcommand.Command.Id];

            // Check for an override of the default access level
            if (!commandAccess.Overrides.TryGetValue(subcommand.Id, out var access))
            {
                return commandAccess.DefaultAccess;
            }
            else
            {
                return access;
            }
        }
    }
}
