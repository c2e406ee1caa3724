using System;
using System.Collections.Generic;
using System.Linq;
using ArkMelody;
using Xunit;

public class ChordTests
{
    [Fact]
    public void WritesAProgressionAsAFormatZeroMidiFile()
    {
        var file = ChordMaker.Midi(ChordMaker.Compose("C G", 4, 0));
        // Header: format 0, one track, 480 ticks per quarter; then C major at tick 0 and G major
        // at tick 1920 (VLQ 8F 00), each note off before the next chord's note on.
        Assert.Equal(("4D546864 00000006 0000 0001 01E0 4D54726B 00000036"
            + " 00903056 00903456 00903756 8F00803000 00803400 00803700 00903756 00903B56 00903E56"
            + " 8F00803700 00803B00 00803E00 00FF2F00").Replace(" ", ""), BitConverter.ToString(file).Replace("-", ""));
    }

    [Fact]
    public void WritesDeltaTimesAsVariableLengthQuantities()
    {
        var file = ChordMaker.Midi(new List<ChordMaker.Note> { new ChordMaker.Note(60, 200, 10, 90) });
        Assert.Equal(new byte[] { 0x81, 0x48, 0x90, 60, 90, 10, 0x80, 60, 0 }, file.Skip(22).Take(9));
    }

    [Theory]
    [InlineData("C H", 4, "Acorde não reconhecido: H")]
    [InlineData("C G", 9, "Confira a duração e a sequência.")]
    public void RefusesABadChordOrSetting(string text, int beats, string message)
    {
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => ChordMaker.Compose(text, beats, 0)).Message);
    }
}
