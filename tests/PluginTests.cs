/*
 * Drives the built plug-in as a host would. It hands a host callback to VstEntry as a function
 * pointer, reads the returned AEffect, and calls the dispatcher and processReplacing through
 * delegates made from its pointers. One pair of 512-float output buffers, allocated once in the
 * static constructor, serves every Render call. Each test ends with opcode 1, which makes the
 * effect free its own memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ArkMelody;
using Xunit;

public class PluginTests
{
    static readonly Plugin.Dispatch Refusing = (e, opcode, index, value, ptr, opt) => IntPtr.Zero;
    /// <summary>
    /// Only opcode 1, the version query, gets a nonzero answer.
    /// </summary>
    static readonly Plugin.Dispatch Answering = (e, opcode, index, value, ptr, opt) => (IntPtr)(opcode == 1 ? 2400 : 0);
    /// <summary>
    /// Outputs is the float** the effect reads: two pointers, each to a channel of 512 four-byte
    /// floats.
    /// </summary>
    static readonly IntPtr Outputs = Marshal.AllocHGlobal(2 * IntPtr.Size);

    static PluginTests()
    {
        for (int c = 0; c < 2; c++) Marshal.WriteIntPtr(Outputs, c * IntPtr.Size, Marshal.AllocHGlobal(512 * 4));
    }

    /// <summary>What the exported VSTPluginMain leads to, from the plug-in in dist/.</summary>
    static IntPtr Load(Plugin.Dispatch host)
    {
        var module = Assembly.LoadFrom(Path.Combine(InstallerTests.Dist, "Ark Melody.dll")).GetType("Module", true);
        return (IntPtr)module.GetMethod("VstEntry").Invoke(null, new object[] { Marshal.GetFunctionPointerForDelegate(host) });
    }

    static Plugin.Effect Read(IntPtr effect) => (Plugin.Effect)Marshal.PtrToStructure(effect, typeof(Plugin.Effect));

    static T Entry<T>(IntPtr pointer) => (T)(object)Marshal.GetDelegateForFunctionPointer(pointer, typeof(T));

    [Fact]
    public void LoadsOnlyForAHostThatAnswersTheVersionQuery()
    {
        // A host that answers 0 to the version query gets a null effect instead of an AEffect.
        Assert.Equal(IntPtr.Zero, Load(Refusing));
        var effect = Load(Answering);
        var fx = Read(effect);
        Assert.Equal(0x56737450, fx.Magic);
        Assert.Equal(36, fx.Programs);
        var name = Marshal.AllocHGlobal(24);
        // Opcode 5 writes the current program's name into the buffer, cut to 23 characters plus a
        // NUL.
        Entry<Plugin.Dispatch>(fx.Dispatcher)(effect, 5, 0, IntPtr.Zero, name, 0);
        Assert.Equal("Seda Dedilhada", Marshal.PtrToStringAnsi(name));
        Entry<Plugin.Dispatch>(fx.Dispatcher)(effect, 1, 0, IntPtr.Zero, IntPtr.Zero, 0);
    }

    static void Send(Plugin.Dispatch dispatch, IntPtr effect, int delta, int status, int note, int velocity)
    {
        // Count at 0 and the one event pointer at 2·IntPtr.Size, so the header takes three
        // pointers and the 32-byte VstMidiEvent follows it.
        var events = Marshal.AllocHGlobal(3 * IntPtr.Size + 32);
        var midi = IntPtr.Add(events, 3 * IntPtr.Size);
        Marshal.WriteInt32(events, 1); Marshal.WriteIntPtr(events, 2 * IntPtr.Size, midi);
        Marshal.WriteInt32(midi, 1); Marshal.WriteInt32(midi, 4, 32); Marshal.WriteInt32(midi, 8, delta);
        Marshal.WriteByte(midi, 24, (byte)status); Marshal.WriteByte(midi, 25, (byte)note); Marshal.WriteByte(midi, 26, (byte)velocity);
        // Opcode 25 only queues the event, so the buffer can be freed here; it plays in the next
        // processReplacing block.
        dispatch(effect, 25, 0, IntPtr.Zero, events, 0);
        Marshal.FreeHGlobal(events);
    }

    static float[][] Render(Plugin.Block replacing, IntPtr effect)
    {
        var channels = new[] { new float[512], new float[512] };
        // processReplacing overwrites both channels, so whatever the previous block left there
        // doesn't matter.
        replacing(effect, IntPtr.Zero, Outputs, 512);
        for (int c = 0; c < 2; c++) Marshal.Copy(Marshal.ReadIntPtr(Outputs, c * IntPtr.Size), channels[c], 0, 512);
        return channels;
    }

    static float Peak(float[] channel, int from, int to) => channel.Skip(from).Take(to - from).Max(Math.Abs);

    [Fact]
    public void PlaysANoteAtItsFrameInStereoAndReleasesIt()
    {
        var effect = Load(Answering);
        var fx = Read(effect);
        var dispatch = Entry<Plugin.Dispatch>(fx.Dispatcher);
        var replacing = Entry<Plugin.Block>(fx.ProcessReplacing);
        // Opcode 10 takes the sample rate from opt; opcode 12 with a nonzero value resets the
        // rack.
        dispatch(effect, 10, 0, IntPtr.Zero, IntPtr.Zero, 44100);
        dispatch(effect, 12, 0, (IntPtr)1, IntPtr.Zero, 0);
        // deltaFrames 256 starts the note at frame 256, so frames 0 to 255 must stay silent.
        Send(dispatch, effect, 256, 0x90, 60, 100);
        var block = Render(replacing, effect);
        Assert.All(block, channel => Assert.Equal(0, Peak(channel, 0, 256)));
        Assert.All(block, channel => Assert.True(Peak(channel, 256, 512) > .01));
        Send(dispatch, effect, 0, 0x80, 60, 0);
        // 172 blocks × 512 = 88064 frames, about 2 s at 44100 Hz, after which the released note
        // must have died away.
        for (int i = 0; i < 172; i++) block = Render(replacing, effect);
        Assert.All(block, channel => Assert.True(Peak(channel, 0, 512) < .001));
        dispatch(effect, 1, 0, IntPtr.Zero, IntPtr.Zero, 0);
    }
}
