/*
 * Runs Samples.Main into a new temporary folder. It expects exactly one WAV per preset, named
 * after the preset with " - C4 MIDI60.wav", with RIFF and WAVE at bytes 0 and 8. A second run into
 * the same folder must throw IOException. The folder is deleted whether or not the asserts pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ArkMelody;
using Xunit;

public class SampleTests
{
    [Fact]
    public void WritesOneWavPerPresetAndRefusesToOverwrite()
    {
        var output = Path.Combine(Path.GetTempPath(), "ark-samples-" + Guid.NewGuid().ToString("N"));
        try
        {
            Samples.Main(new[] { output });
            var files = Directory.GetFiles(output);
            Assert.Equal(Resonator.Names.Select(n => n + " - C4 MIDI60.wav").OrderBy(n => n), files.Select(Path.GetFileName).OrderBy(n => n));
            Assert.All(files.Select(File.ReadAllBytes), wav =>
            {
                Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
                Assert.Equal("WAVE", Encoding.ASCII.GetString(wav, 8, 4));
            });
            Assert.Throws<IOException>(() => Samples.Main(new[] { output }));
        }
        finally { Directory.Delete(output, true); }
    }
}
