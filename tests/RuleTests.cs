/*
 * Tests LayerRack's note rules directly, without the plug-in around it. Peak runs the rack for a
 * given time and calls BeginBlock every 512 samples, as the plug-in does once per block. Each test
 * runs it once to let a change settle and then again to measure.
 */
using System;
using ArkMelody;
using Xunit;

public class RuleTests
{
    static float Peak(LayerRack rack, double seconds)
    {
        float peak = 0, l, r;
        // For 0.1 s this is 4410 samples, with BeginBlock at 0, 512, …, 4096: nine blocks.
        for (int i = 0; i < (int)(seconds * 44100); i++)
        {
            if (i % 512 == 0) rack.BeginBlock();
            rack.Sample(out l, out r); peak = Math.Max(peak, Math.Max(Math.Abs(l), Math.Abs(r)));
        }
        return peak;
    }

    [Fact]
    public void SustainPedalDefersTheReleaseUntilLifted()
    {
        var rack = new LayerRack();
        // Controller 64 at 127 holds the pedal down, so the later note-off must not silence the
        // note.
        rack.Event(0xb0, 64, 127); rack.Event(0x90, 60, 100); Peak(rack, .1);
        rack.Event(0x80, 60, 0); Peak(rack, .8);
        Assert.True(Peak(rack, .1) > .01);
        rack.Event(0xb0, 64, 0); Peak(rack, .8);
        Assert.True(Peak(rack, .1) < .001);
    }

    [Fact]
    public void NoteOnWithVelocityZeroReleases()
    {
        var rack = new LayerRack();
        rack.Event(0x90, 60, 100); Peak(rack, .1);
        // A note-on with velocity 0 counts as a note-off for the same key.
        rack.Event(0x90, 60, 0); Peak(rack, .8);
        Assert.True(Peak(rack, .1) < .001);
    }

    [Theory]
    [InlineData(40, true)]
    [InlineData(20, false)]
    public void LayerDropsNotesShiftedOutsideMidiRange(int note, bool heard)
    {
        // Mix 1 leaves only the layer, two octaves down: note 20 would become -4.
        var rack = new LayerRack { Mix = 1, Octave = 0 };
        // Octave 0 gives step round(0·4)−2 = −2, so note 40 plays as 16 and is heard.
        rack.BeginBlock(); rack.Event(0x90, note, 100); Peak(rack, .1);
        Assert.Equal(heard, Peak(rack, .2) > .001);
    }
}
