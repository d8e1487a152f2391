/*
 * Wraps one HID device so it can be tracked, started and stopped, receive GNP commands and
 * describe itself in an attach event. Start forwards the packet stream and each top-level
 * collection's switch and data input events to the event publisher and then opens the collections.
 * Stop undoes these steps in the same order. SendCommand finds the collection that carries the
 * GnData output usage and splits the command into chunks no larger than that report.
 * CreateAttachEvent maps the HID descriptor to the SDK usage types and advertises GNP when the
 * descriptor contains GnData.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbHidDevices;
using Fenlario.DeviceConnector.Devices.UsbHid;
using Fenlario.DeviceConnector.Domain;
using Fenlario.DeviceConnector.Gnp;
using Fenlario.DeviceConnector.Logging;
using Fenlario.NET.Sdk.DeviceConnector.Protocol;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using ReportType = GNAudio.DeviceApis.UsbHidDevices.ReportType;

namespace Fenlario.DeviceConnector.Devices
{
    internal sealed class UsbHidDevice : Device, IGnpDevice
    {
        private readonly IDeviceEventPublisher eventPublisher;
        private readonly ILogReporter logReporter;
        private readonly HidDescriptor descriptor;

        public DeviceInstanceId DeviceInstanceId => Device.DeviceInstanceId;

        public IUsbHidDevice Device { get; }

        /// <summary>
        /// Built in the constructor from the device's collections; its PacketReceived event reaches
        /// the publisher only between Start and Stop.
        /// </summary>
        private readonly HidGnpPacketStream packetStream;

        public UsbHidDevice(IDeviceEventPublisher eventPublisher, ILogReporter logReporter, IUsbHidDevice device, HidDescriptor descriptor)
            : base(new UsbTransportId(device.DeviceInstanceId), device.Name, device.SerialNumber, device.VendorId, device.ProductId)
        {
            this.eventPublisher = eventPublisher;
            this.logReporter = logReporter;
            this.descriptor = descriptor;
            Device = device;
            packetStream = new HidGnpPacketStream(logReporter, device.TopLevelCollections);
        }

        public async Task SendCommand(byte[] commandData)
        {
            var tlc = GetTopLevelCollection(ReportType.Output, Usage.GnProtocol.GnData);
            // If no output collection carries GnData, an error is logged and the command is
            // dropped without throwing.
            if (tlc is null)
            {
                await logReporter.Error($"Cannot send GNP command to device {TransportId}. It does not support GNP.");
                return;
            }

            // Each chunk is at most the GnData output report size, in bytes.
            var reportSize = GetGnpReportSize(tlc);
            foreach (var report in GetReports(commandData, reportSize))
            {
                await tlc.SetOutputDataAsync(Usage.GnProtocol.GnData, report);
            }
        }

        private static int GetGnpReportSize(ITopLevelCollection tlc)
        {
            return tlc.GetDescriptor().OutputReports.GetReportWithUsage(Usage.GnProtocol.GnData).Size.TotalBytes;
        }

        private static IEnumerable<byte[]> GetReports(byte[] commandData, int reportSize)
        {
            // A command that fits in one report, including an empty one, is sent as it is without
            // copying.
            if (commandData.Length <= reportSize)
            {
                yield return commandData;
                yield break;
            }

            var offset = 0;
            // For example, 150 bytes with a report size of 64 yields chunks of 64, 64 and 22
            // bytes, and the last chunk is not padded.
            do
            {
                var length = Math.Min(commandData.Length - offset, reportSize);
                var report = new byte[length];
                Array.Copy(commandData, offset, report, 0, length);
                offset += length;
                yield return report;
            } while (offset < commandData.Length);
        }

        public void Start()
        {
            packetStream.PacketReceived += PacketAssembler_PacketReceived;
            packetStream.Start();
            foreach (var tlc in Device.TopLevelCollections)
            {
                tlc.SwitchInputReceived += OnButtonInputReceived;
                tlc.DataInputReceived += OnValueArrayInputReceived;
                // Handlers are attached before Open, so input that arrives once the collection
                // opens reaches them.
                tlc.Open();
            }
        }

        private void PacketAssembler_PacketReceived(object sender, GnProtocolPacketInputEventArgs e)
        {
            try
            {
                // Publisher failures are logged, so an exception does not propagate back into the
                // packet stream that raised the event.
                eventPublisher.GnpPacketReceived(TransportId, e.Packet);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex, "Failed to dispatch GNP packet to SDK.");
            }
        }
        
        public void Stop()
        {
            packetStream.PacketReceived -= PacketAssembler_PacketReceived;
            packetStream.Stop();
            foreach (var tlc in Device.TopLevelCollections)
            {
                tlc.SwitchInputReceived -= OnButtonInputReceived;
                tlc.DataInputReceived -= OnValueArrayInputReceived;
                tlc.Close();
            }
        }

        public ITopLevelCollection? GetTopLevelCollection(ReportType reportType, Usage usage)
        {
            // Returns the first collection that has the usage in a report of the given type, or
            // null if none does.
            return Device?
                .TopLevelCollections
                .WithUsage(reportType, usage)
                .FirstOrDefault();
        }

        private void OnButtonInputReceived(object sender, InputSwitchEventArgs e)
        {
            try
            {
                // Input events are published with the device instance id, while GNP packets use
                // the transport id.
                eventPublisher.ButtonInputReceived(DeviceInstanceId, e);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        private void OnValueArrayInputReceived(object sender, InputDataEventArgs e)
        {
            try
            {
                eventPublisher.ValueInputReceived(DeviceInstanceId, e);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        public override EventAttach CreateAttachEvent()
        {
            var attach = base.CreateAttachEvent();
            attach.Connection = new Connection
            {
                Type = ConnectionType.Usb
            };
            // GNP features are advertised only when some report in the descriptor has GnData;
            // otherwise Gnp is null.
            attach.Features = new DeviceFeatureRegistry
            {
                Gnp = descriptor.HasGnpSupport()
                    ? new GnpFeatureConfiguration()
                    : null
            };

            // Each usage becomes the SDK usage type with numeric page and usage ids; an unknown
            // report type or value type makes Map throw InvalidOperationException.
            attach.Descriptor = descriptor.Select(d => new Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.HidUsage
            {
                ReportType = Map(d.ReportType),
                UsagePage = d.Usage.UsagePage.Id,
                Usage = d.Usage.Id,
                HidValueType = Map(d.ValueType),
                ReportSize = d.ReportSize 
            }).ToList();

            return attach;
        }

        private static Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.ReportType Map(ReportType reportType) => reportType switch
        {
            ReportType.Input => Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.ReportType.Input,
            ReportType.Output => Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.ReportType.Output,
            ReportType.Feature => Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.ReportType.Feature,
            _ => throw new InvalidOperationException($"Unknown report type '{reportType}'")
        };

        /// <summary>
        /// Required due to Value type on hid usage gets serialized to 'Relative' and JS SDK expects 'Absolute' or 'Relative'
        /// </summary>
        private static HidValueType Map(ValueType valueType) => valueType switch
        {
            ValueType.Absolute => HidValueType.Absolute,
            ValueType.Relative => HidValueType.Relative,
            _ => throw new InvalidOperationException($"Unknown value type '{valueType}'")
        };

        /// <summary>
        /// Disposes the underlying HID device without stopping it, so a started device should be
        /// stopped first, as the registry does on removal and in its own Dispose.
        /// </summary>
        public void Dispose() => Device.Dispose();
    }
}
