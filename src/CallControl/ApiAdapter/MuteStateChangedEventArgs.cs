/*
 * Holds only the new mute flag reported by the call coordinator.
 */
namespace Fenlario.DeviceConnector.CallControl.ApiAdapter
{
    class MuteStateChangedEventArgs
    {
        public MuteStateChangedEventArgs(bool isMuted)
        {
            IsMuted = isMuted;
        }

        /// <summary>
        /// True when the coordinator reports the call audio as muted, false when unmuted.
        /// </summary>
        public bool IsMuted { get; }
    }
}
