using System;
using Microsoft.Win32;
using Microsoft.Windows.Devices.Midi2.Endpoints.BasicLoopback;

namespace MIDIController
{
    /// <summary>
    /// A transient basic (MIDI 1.0) loopback endpoint made through Windows MIDI Services. A DAW
    /// sees it as a MIDI input and a MIDI output of the same name.
    /// </summary>
    public sealed class WindowsMidiLoopbackEndpoint : IDisposable
    {
        private const string EndpointName = "MIDI Controller";
        private const int FirstWindows11Build = 22000;

        private readonly Guid _associationId;
        private bool _isDisposed;

        /// <summary>
        /// Why the last Create returned null.
        /// </summary>
        public static string LastError { get; private set; } = "";

        public string PortName { get; }

        private WindowsMidiLoopbackEndpoint(Guid associationId, string portName)
        {
            _associationId = associationId;
            PortName = portName;
        }

        /// <summary>
        /// 64-bit Windows 11 (build 22000 or later). .NET Framework reports an older version to an
        /// executable without a manifest, so the build number is read from the registry.
        /// </summary>
        public static bool IsSupportedOperatingSystem()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || !Environment.Is64BitOperatingSystem) return false;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                return int.TryParse(key?.GetValue("CurrentBuildNumber")?.ToString(), out int build) && build >= FirstWindows11Build;
            }
            catch
            {
                return false;
            }
        }

        public static WindowsMidiLoopbackEndpoint? Create()
        {
            if (!IsSupportedOperatingSystem())
            {
                LastError = "当前系统不是 64 位 Windows 11（版本 22000 或更高），不支持 Windows MIDI Services。";
                return null;
            }
            if (!MidiBasicLoopbackEndpointManager.IsTransportAvailable)
            {
                LastError = "Windows MIDI Services 的 Basic Loopback 传输不可用。";
                return null;
            }

            var associationId = Guid.NewGuid();
            var definition = new MidiBasicLoopbackEndpointDefinition { Name = EndpointName, UniqueId = "MIDIController" };
            var result = MidiBasicLoopbackEndpointManager.CreateTransientLoopbackEndpoint(
                new MidiBasicLoopbackEndpointCreationConfig(associationId, definition));
            if (!result.Success)
            {
                LastError = result.ErrorInformation;
                return null;
            }
            LastError = "";
            return new WindowsMidiLoopbackEndpoint(associationId, EndpointName);
        }

        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            MidiBasicLoopbackEndpointManager.RemoveTransientLoopbackEndpoint(new MidiBasicLoopbackEndpointRemovalConfig(_associationId));
        }
    }
}
