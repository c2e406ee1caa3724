/*
 * Entry point that turns the host's callback pointer into a delegate and builds a Plugin around
 * it.
 */
using System;
using System.Runtime.InteropServices;

namespace ArkMelody
{
    public static class VstEntry
    {
        public static IntPtr Open(IntPtr callback)
        {
            if (callback == IntPtr.Zero) return IntPtr.Zero;
            Plugin.Dispatch host = (Plugin.Dispatch)Marshal.GetDelegateForFunctionPointer(callback, typeof(Plugin.Dispatch));
            // Queries the host with opcode 1 and declines to load when the answer is zero.
            if (host(IntPtr.Zero, 1, 0, IntPtr.Zero, IntPtr.Zero, 0f) == IntPtr.Zero) return IntPtr.Zero;
            return new Plugin(host).Ptr;
        }
    }
}
