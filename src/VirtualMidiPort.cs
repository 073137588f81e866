using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MIDIController
{
    /// <summary>
    /// A virtual MIDI port made by the teVirtualMIDI driver: one port that the DAW sees both as a
    /// MIDI input and as a MIDI output. What the DAW sends to it is handed to the receive action.
    /// </summary>
    public sealed class VirtualMidiPort : IDisposable
    {
        private const string DriverDll = "teVirtualMIDI64.dll";
        private const uint MaxSysexLength = 65535;
        private const uint TE_VM_FLAGS_PARSE_RX = 1;
        private const uint TE_VM_FLAGS_INSTANTIATE_BOTH = 12;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void MidiDataCallback(IntPtr midiPort, IntPtr midiDataBytes, uint length, IntPtr callbackInstance);

        [DllImport(DriverDll, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr virtualMIDICreatePortEx2(string portName, MidiDataCallback callback, IntPtr callbackInstance, uint maxSysexLength, uint flags);

        [DllImport(DriverDll, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool virtualMIDISendData(IntPtr midiPort, byte[] midiDataBytes, uint length);

        [DllImport(DriverDll)]
        private static extern void virtualMIDIClosePort(IntPtr midiPort);

        private readonly Action<byte[]> _onReceived;
        // Held for the port's life so that the driver never calls a collected delegate.
        private readonly MidiDataCallback _callback;
        private IntPtr _port;

        public VirtualMidiPort(string portName, Action<byte[]> onReceived)
        {
            _onReceived = onReceived;
            _callback = OnMidiData;
            _port = virtualMIDICreatePortEx2(portName, _callback, IntPtr.Zero, MaxSysexLength, TE_VM_FLAGS_PARSE_RX | TE_VM_FLAGS_INSTANTIATE_BOTH);
            if (_port == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public void Send(byte[] data)
        {
            virtualMIDISendData(_port, data, (uint)data.Length);
        }

        public void Dispose()
        {
            if (_port == IntPtr.Zero) return;
            virtualMIDIClosePort(_port);
            _port = IntPtr.Zero;
        }

        private void OnMidiData(IntPtr midiPort, IntPtr midiDataBytes, uint length, IntPtr callbackInstance)
        {
            // The driver calls back with no data when the port is closed.
            if (midiDataBytes == IntPtr.Zero || length == 0) return;
            byte[] data = new byte[length];
            Marshal.Copy(midiDataBytes, data, 0, (int)length);
            _onReceived(data);
        }
    }
}
