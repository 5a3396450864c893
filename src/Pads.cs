/*
 * Polls the four XInput controller slots once and returns one line of text that lists each
 * answering slot with the raw button bitmask it is holding.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;

namespace MonadoNext {
internal static class Pads {
    // Read only — never XInputSetState, so nothing ever rumbles.
    [StructLayout(LayoutKind.Sequential)]
    private struct State { public uint Packet; public ushort Buttons; public byte Lt, Rt; public short Lx, Ly, Rx, Ry; }
    [DllImport("xinput1_4.dll")]
    private static extern uint XInputGetState(uint number, out State state);

    public static string Status() {
        var found = new List<string>();
        for (uint i = 0; i < 4; i++) {
            State state;
            // A zero return means the slot has a connected controller; slots 0 to 3 are shown as 1
            // to 4.
            if (XInputGetState(i, out state) == 0)
                found.Add("Slot " + (i + 1) + "  ·  buttons 0x" + state.Buttons.ToString("X4"));
        }
        return found.Count > 0 ? String.Join("     ", found) : "No XInput controller detected.";
    }
}
}
