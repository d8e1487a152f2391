// Stand-in for WinRT's Windows.Media.Devices.MediaDevice: the AQS selector of audio capture interfaces.
namespace Windows.Media.Devices
{
    public static class MediaDevice
    {
        public static string GetAudioCaptureSelector()
        {
            return "System.Devices.InterfaceClassGuid:=\"{2EEF81BE-33FA-4800-9670-1CD474972C3F}\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
        }
    }
}
