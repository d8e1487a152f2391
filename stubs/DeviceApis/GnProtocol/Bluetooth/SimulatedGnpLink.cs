// Stand-in helper for GNAudio.DeviceApis.GnProtocol over Bluetooth: the GNP link to one simulated `ble` or
// `bt` device. Sent packets go to host.log as `gnp-sent <device-id> <hex>`; a send to a device whose file
// is gone fails with IOException. The machine's `gnp <device-id> <hex>` lines arrive as Reply packets when
// their type is Reply or NACK, else as Event packets. The simulated device answers reads of its identity.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GNAudio.DeviceApis.GnProtocol;

namespace Stubs
{
    internal sealed class SimulatedGnpLink : IGnProtocol
    {
        private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(5);
        private static readonly List<SimulatedGnpLink> Links = new List<SimulatedGnpLink>();
        private readonly DeviceFile device;
        private readonly ConcurrentDictionary<byte, TaskCompletionSource<GnpPacket>> waiting = new ConcurrentDictionary<byte, TaskCompletionSource<GnpPacket>>();

        public event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolEventPacketReceived;

        public event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolReplyPacketReceived;

        static SimulatedGnpLink()
        {
            SimulatedMachine.OnInput("gnp", words =>
            {
                var packet = GnpPacket.Read(SimulatedMachine.FromHex(words[2]));
                SimulatedGnpLink[] links;
                lock (Links)
                {
                    links = Links.Where(l => l.device.Id == words[1]).ToArray();
                }
                Array.ForEach(links, l => l.Receive(packet));
            });
        }

        public SimulatedGnpLink(DeviceFile device)
        {
            this.device = device;
            lock (Links)
            {
                Links.Add(this);
            }
        }

        public Task SendGnProtocolPacketAsync(GnpPacket packet)
        {
            if (!SimulatedMachine.Devices().Any(d => d.Id == device.Id))
            {
                throw new IOException();
            }

            SimulatedMachine.Log($"gnp-sent {device.Id} {SimulatedMachine.Hex(packet.GetBytes())}");
            var answer = Answer(packet);
            if (answer != null)
            {
                Task.Run(() => Receive(answer));
            }
            return Task.CompletedTask;
        }

        public async Task<GnpPacket> SendGnProtocolPacketAndWaitForResponseAsync(GnpPacket packet)
        {
            var response = new TaskCompletionSource<GnpPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
            waiting[packet.PacketId] = response;
            try
            {
                await SendGnProtocolPacketAsync(packet);
                if (await Task.WhenAny(response.Task, Task.Delay(ResponseTimeout)) != response.Task)
                {
                    throw new TimeoutException($"No response from {device.Id} to {packet}");
                }
                return response.Task.Result;
            }
            finally
            {
                waiting.TryRemove(packet.PacketId, out _);
            }
        }

        public void Dispose()
        {
            lock (Links)
            {
                Links.Remove(this);
            }
        }

        /// <summary>The simulated device's own answer: its serial number and product id, from its device file.</summary>
        private GnpPacket Answer(GnpPacket request)
        {
            if (request.Type != PacketType.Read || request.Subcommand.Command.Id != IDENTSubcommand.IDENT.Id) return null;

            byte[] data;
            if (request.Subcommand.Id == IDENTSubcommand.ID.Id)
            {
                data = Encoding.ASCII.GetBytes(device.SerialNumber ?? "");
            }
            else if (request.Subcommand.Id == IDENTSubcommand.PID.Id)
            {
                data = new[] { (byte)device.ProductId, (byte)(device.ProductId >> 8) };
            }
            else
            {
                return null;
            }
            return new GnpPacket(request.Source, request.Destination, request.PacketId, PacketType.Reply, request.Subcommand, data);
        }

        private void Receive(GnpPacket packet)
        {
            var args = new GnProtocolPacketInputEventArgs(packet);
            if (packet.Type == PacketType.Reply || packet.Type == PacketType.NACK)
            {
                if (waiting.TryGetValue(packet.PacketId, out var response))
                {
                    response.TrySetResult(packet);
                }
                GnProtocolReplyPacketReceived?.Invoke(this, args);
            }
            else
            {
                GnProtocolEventPacketReceived?.Invoke(this, args);
            }
        }
    }
}
