/*
 * Data shapes for allow-list entries: each command has a name and an access level, plus overrides
 * keyed by string, each with its own name and access.
 */
using System.Collections.Generic;

namespace Fenlario.DeviceConnector.Gnp.AllowListData
{
    class CommandAccessDto
    {
        public string Name { get; set; }
        public Access Access { get; set; }
        public Dictionary<string, SubcommandAccessDto> Overrides { get; set; }
    }

    class SubcommandAccessDto
    {
        public string Name { get; set; }
        public Access Access { get; set; }
    }
}
