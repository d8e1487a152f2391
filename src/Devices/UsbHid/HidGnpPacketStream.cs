/*
 * Feeds raw GnProtocol packet data from HID top-level collections into the base packet stream.
 * Start attaches an input handler to every collection whose main usage page is GnProtocol, and
 * Stop detaches it using the same filter. The handler passes only GnData input on to
 * OnDataReceived. It logs any exception instead of letting it escape to the collection that raised
 * the event.
 */
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbHidDevices;
using Fenlario.DeviceConnector.Logging;
using System;
using System.Linq;

namespace Fenlario.DeviceConnector.Devices.UsbHid
{
    internal class HidGnpPacketStream : PacketStream
    {
        private readonly ILogReporter logReporter;
        private readonly ITopLevelCollectionCollection tlcCollection;

        public HidGnpPacketStream(ILogReporter logReporter, ITopLevelCollectionCollection tlcCollection)
            : base(RawPacketDataReader.Instance)
        {
            this.logReporter = logReporter;
            this.tlcCollection = tlcCollection;
        }

        public override void Start()
        {
            foreach (var tlc in tlcCollection.Where(t => t.MainUsagePage == UsagePage.GnProtocol))
            {
                tlc.DataInputReceived += Tlc_DataInputReceived;
            }
        }

        public override void Stop()
        {
            foreach (var tlc in tlcCollection.Where(t => t.MainUsagePage == UsagePage.GnProtocol))
            {
                tlc.DataInputReceived -= Tlc_DataInputReceived;
            }
        }

        private void Tlc_DataInputReceived(object sender, InputDataEventArgs e)
        {
            try
            {
                // Other usages on the same page are ignored.
                if (e.Usage == Usage.GnProtocol.GnData)
                {
                    OnDataReceived(e.Value);
                }
            }
            catch (Exception ex)
            {
                logReporter.Error(ex, null);
            }
        }
    }
}
