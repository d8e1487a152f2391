// Stand-in for the maker's shared softphone info library: the softphone state shared with other
// applications. The program's writes go to host.log (`softphone <member> <value>`); the machine's
// `softphone-focus <true|false>` input lines are another application changing the focus, and raise
// SharedInfoUpdated when they change it.
using System;
using Stubs;

namespace SharedSoftphoneInfo
{
    public sealed class SharedSoftphoneInfoManager : IDisposable
    {
        private readonly object sync = new object();
        private Guid clientId = Guid.Empty;
        private string softphoneName;
        private Version softphoneVersion;
        private bool isSoftphoneConnected;
        private bool isSoftphoneReady;
        private bool isInFocus;
        private bool disposed;

        public SharedSoftphoneInfoManager()
        {
            SimulatedMachine.OnInput("softphone-focus", OnFocusLine);
        }

        public event EventHandler SharedInfoUpdated;

        public string SoftphoneName
        {
            get => softphoneName;
            set => Set(ref softphoneName, value, nameof(SoftphoneName));
        }

        public Version SoftphoneVersion
        {
            get => softphoneVersion;
            set => Set(ref softphoneVersion, value, nameof(SoftphoneVersion));
        }

        public bool IsSoftphoneConnected
        {
            get => isSoftphoneConnected;
            set => Set(ref isSoftphoneConnected, value, nameof(IsSoftphoneConnected));
        }

        public bool IsSoftphoneReady
        {
            get => isSoftphoneReady;
            set => Set(ref isSoftphoneReady, value, nameof(IsSoftphoneReady));
        }

        public bool IsInFocus
        {
            get => isInFocus;
            set => Set(ref isInFocus, value, nameof(IsInFocus));
        }

        /// <summary>Registers the client; false while another client is registered.</summary>
        public bool RegisterClient(Guid id)
        {
            lock (sync)
            {
                if (clientId != Guid.Empty && clientId != id) return false;
                clientId = id;
            }
            SimulatedMachine.Log($"softphone RegisterClient {id:B}");
            return true;
        }

        public void UnregisterClient()
        {
            Guid id;
            lock (sync)
            {
                id = clientId;
                clientId = Guid.Empty;
            }
            SimulatedMachine.Log($"softphone UnregisterClient {id:B}");
        }

        public void Dispose()
        {
            disposed = true;
        }

        private void Set<T>(ref T field, T value, string name)
        {
            lock (sync)
            {
                field = value;
            }
            SimulatedMachine.Log($"softphone {name} {(value is bool b ? (b ? "true" : "false") : value?.ToString())}");
        }

        private void OnFocusLine(string[] words)
        {
            var focus = bool.Parse(words[1]);
            lock (sync)
            {
                if (disposed || isInFocus == focus) return;
                isInFocus = focus;
            }
            SharedInfoUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
