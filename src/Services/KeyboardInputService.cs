/*
 * Holds the W key down or releases it through the Win32 SendInput call, remembering the last state
 * it sent. A lock guards that state, so a repeated request for the same state sends nothing.
 * Disposing releases the key so it is not left held. The nested structs mirror the native INPUT
 * layout, with the mouse, keyboard and hardware variants overlaid in one union.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace QuaroRia.Services;

public sealed class KeyboardInputService : IDisposable
{
    // W is sent as hardware scan code Set-1 0x11 instead of virtual key code
    // 0x57, so the physical W position is used regardless of keyboard layout.
    private const ushort WScanCode = 0x11;

    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventScanCode = 0x0008;

    private readonly object _syncRoot = new();
    private bool _isForwardPressed;

    public void SetForwardPressed(bool pressed)
    {
        lock (_syncRoot)
        {
            // Skipping unchanged requests stops a held key from getting repeated key-down events;
            // a first call with false also sends nothing, since the field starts as false.
            if (_isForwardPressed == pressed)
            {
                return;
            }

            var input = new Input
            {
                Type = InputKeyboard,
                Data = new InputUnion
                {
                    Keyboard = new KeyboardInput
                    {
                        ScanCode = WScanCode,
                        Flags = KeyEventScanCode | (pressed ? 0 : KeyEventKeyUp),
                    },
                },
            };

            // SendInput returns how many events it inserted, so any result other than 1 means this
            // one event was not delivered.
            var sent = SendInput(1, [input], Marshal.SizeOf<Input>());
            if (sent != 1)
            {
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "Windows could not send the W key input.");
            }

            // The state changes only after a send succeeds, so after an exception a retry with the
            // same value sends again.
            _isForwardPressed = pressed;
        }
    }

    public void Dispose()
    {
        SetForwardPressed(false);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint inputCount, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        /// <summary>
        /// All three variants start at offset 0; the larger mouse struct sets the union's size, so
        /// Marshal.SizeOf&lt;Input&gt; matches the native size that SendInput checks.
        /// </summary>
        [FieldOffset(0)]
        public MouseInput Mouse;

        [FieldOffset(0)]
        public KeyboardInput Keyboard;

        [FieldOffset(0)]
        public HardwareInput Hardware;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HardwareInput
    {
        public uint Message;
        public ushort ParameterLow;
        public ushort ParameterHigh;
    }
}
