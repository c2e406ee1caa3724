/*
 * Tests the installer against a new temporary VST2 folder and compares what it installs with the
 * built payloads in dist. The first test installs, then rewrites the marker to an older version
 * and installs again to check that the copy is updated. The theory first puts the folder into a
 * newer, an extra-file or an unmarked state. It then checks the refusal message and that every
 * file keeps its bytes. Both tests check that the parent folder holds nothing but VST2.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class InstallerTests : IDisposable
{
    /// <summary>
    /// Goes four levels up from the test binaries to the build output; PluginTests loads the
    /// plug-in from this folder too.
    /// </summary>
    internal static readonly string Dist = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../dist"));
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own randomly named parent,
    /// and Dispose deletes that parent with everything under it.
    /// </summary>
    readonly string vst = Path.Combine(Path.GetTempPath(), "ark-" + Guid.NewGuid().ToString("N"), "VST2");
    string Target => Path.Combine(vst, "Ark Melody");
    string Marker => Path.Combine(Target, "ark-melody.version");

    public void Dispose() { Directory.Delete(Path.GetDirectoryName(vst), true); }

    [Fact]
    public void InstallsBothPayloadsAndMarkerThenUpdatesAnOlderOne()
    {
        Setup.Install(vst, Setup.Release);
        foreach (var file in new[] { "Ark Melody.dll", "ArkMelody.Engine.bin" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dist, file)), File.ReadAllBytes(Path.Combine(Target, file)));
        Assert.Equal(new[] { "BRASATO.ArkMelody.VST2.41524D4C", "0.2.0" }, File.ReadAllLines(Marker));

        // The marker's second line is the version, so writing a lower one turns the next install
        // into an update.
        File.WriteAllLines(Marker, new[] { "BRASATO.ArkMelody.VST2.41524D4C", "0.1.0" });
        Setup.Install(vst, Setup.Release);
        Assert.Equal("0.2.0", File.ReadAllLines(Marker)[1]);
        // Install must leave nothing beside the VST2 folder, such as leftover temporary files or
        // folders.
        Assert.Equal(new[] { "VST2" }, Directory.GetFileSystemEntries(Path.GetDirectoryName(vst)).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("newer", "Já existe uma versão mais nova. Nada foi substituído.")]
    [InlineData("extra", "A pasta do Ark Melody tem arquivos que este instalador não gerencia. Nada foi substituído.")]
    [InlineData("unknown", "Já existe uma cópia do Ark Melody que este instalador não reconhece. Nada foi substituído.")]
    public void RefusalsLeaveTheFolderAsItWas(string state, string message)
    {
        Setup.Install(vst, Setup.Release);
        if (state == "newer") File.WriteAllLines(Marker, new[] { "BRASATO.ArkMelody.VST2.41524D4C", "9.0.0" });
        if (state == "extra") File.WriteAllText(Path.Combine(Target, "leia.txt"), "meu");
        // Without the marker, a plug-in file with other contents is a copy the installer can't
        // recognize.
        if (state == "unknown") { File.Delete(Marker); File.WriteAllText(Path.Combine(Target, "Ark Melody.dll"), "outra"); }
        // Snapshot of each file's bytes in path order; an added, removed or changed file makes the
        // later comparison fail.
        var before = Directory.GetFiles(Target).OrderBy(f => f).Select(File.ReadAllBytes).ToList();

        // Any exception type passes; only its message is checked.
        Assert.Equal(message, Assert.ThrowsAny<Exception>(() => Setup.Install(vst, Setup.Release)).Message);
        Assert.Equal(before, Directory.GetFiles(Target).OrderBy(f => f).Select(File.ReadAllBytes).ToList());
        Assert.Equal(new[] { "VST2" }, Directory.GetFileSystemEntries(Path.GetDirectoryName(vst)).Select(Path.GetFileName));
    }
}
