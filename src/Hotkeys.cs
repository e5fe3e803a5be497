/*
 * Samples F4 through F9 on each Poll, combining Unity's key state with the Windows async key
 * state. Each key gets a pressed flag that is true only on the poll where it goes down. Focus
 * comes from the foreground window's process when the native calls work, otherwise from Unity, and
 * keys read as up while unfocused. A source that throws is turned off for the rest of the session,
 * and Pressed reflects the most recent Poll.
 */
using System; using System.Diagnostics; using System.Runtime.InteropServices; using UnityEngine;
namespace LocalSuteraSwap;
static class Hotkeys
{
    // KeyCode mapping is F1=282..F15=296; native VK mapping is F1=112.
    private static readonly bool[] held = new bool[6], pressed = new bool[6]; // F4..F9
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    private static readonly uint processId = (uint)Process.GetCurrentProcess().Id;
    private static bool nativeAvailable = true, unityAvailable = true;
    internal static void Poll()
    {
        bool focused = Application.isFocused;
        if (nativeAvailable)
        {
            try { GetWindowThreadProcessId(GetForegroundWindow(), out uint foreground); focused = foreground == processId; }
            catch (Exception ex) { nativeAvailable = false; Plugin.Logger.LogWarning($"Native hotkey fallback unavailable: {ex.Message}"); }
        }
        for (int i = 0; i < held.Length; i++)
        {
            bool state = false;
            if (focused && unityAvailable)
            {
                // i=0..5 covers F4..F9.
                try { state = Input.GetKey(KeyCode.F4 + i); }
                catch (Exception ex) { unityAvailable = false; Plugin.Logger.LogWarning($"Unity hotkeys unavailable; using Windows: {ex.Message}"); }
            }
            if (focused && nativeAvailable)
            {
                try { state |= (GetAsyncKeyState(115 + i) & 0x8000) != 0; }
                catch (Exception) { nativeAvailable = false; }
            }
            // Holding a key reports pressed once; it must be polled up before it can report
            // pressed again.
            pressed[i] = state && !held[i]; held[i] = state;
            if (pressed[i]) Plugin.Logger.LogInfo($"AVATAR_HOTKEY F{i + 4}");
        }
    }
    /// <summary>
    /// Only F4..F9 map into the six slots; any other key code indexes outside the arrays.
    /// </summary>
    internal static bool Pressed(KeyCode key) => pressed[key - KeyCode.F4];
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint id);
}
