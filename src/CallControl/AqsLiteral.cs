/*
 * Wraps a ready-made AQS string so it can be used wherever an IAqsExpression is expected, and
 * Query returns it unchanged.
 */
using GNAudio.DeviceApis.DeviceAbstractions.Queries;
using Windows.ApplicationModel.Calls;
using Windows.Media.Devices;

namespace Fenlario.DeviceConnector.CallControl
{
    internal class AqsLiteral : IAqsExpression
    {
        private string query;

        public AqsLiteral(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Both factories take their selector text from Windows: the call-control device selector
        /// and the audio-capture selector.
        /// </summary>
        public static AqsLiteral GetDeviceSelectorForCallControl()
        {
            return new AqsLiteral(VoipCallCoordinator.GetDeviceSelectorForCallControl());
        }

        public static AqsLiteral GetDeviceSelectorForAudioCapture()
        {
            return new AqsLiteral(MediaDevice.GetAudioCaptureSelector());
        }

        public string Query => query;
    }
}
