/*
 * Runs Program.Main with console output captured, then checks each detector message: one for a
 * valid image, and one for each image altered to fail a single check.
 */
using File_Extractor_GUI.Services;

namespace File_Extractor_GUI.Tests;

public sealed class ProgramTests
{
    [Fact]
    public async Task MainExtractsLevelsAndMediaOrRejectsAnImageThatIsNotAnIso()
    {
        using var iso = new SyntheticIso();
        iso.AddLevels();
        iso.AddMedia();
        var output = Path.Combine(iso.Folder, "out");
        var console = Console.Out;
        var printed = new StringWriter();
        // Main prints the detector message to standard output, so capturing it shows why the
        // second run failed; the finally restores the console for later tests.
        Console.SetOut(printed);
        try
        {
            Assert.Equal(0, await Program.Main([iso.Write(), output]));
            var notIso = Path.Combine(iso.Folder, "notes.iso");
            File.WriteAllText(notIso, "not a disc image");
            // A small text file with an .iso name fails detection, so Main returns 1 before
            // extracting anything.
            Assert.Equal(1, await Program.Main([notIso, output]));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.True(File.Exists(Path.Combine(output, "Worlds", "Tide of Terror", "Map5", "Map5.brx")));
        Assert.True(File.Exists(Path.Combine(output, "Worlds", "Music", "MusicMap.txt")));
        Assert.EndsWith("The ISO is too small or could not be read.", printed.ToString().TrimEnd());
    }

    [Theory]
    [InlineData("valid", "Sly 1 NTSC detected.")]
    [InlineData("not .iso", "Select a PlayStation 2 ISO file.")]
    [InlineData("no SYSTEM.CNF", "SYSTEM.CNF was not found in the ISO.")]
    [InlineData("other build", "Unsupported PlayStation 2 build (SLUS_200.00).")]
    [InlineData("not ELF", "SCUS_971.98 is not a valid ELF executable.")]
    public async Task DetectorAcceptsOnlyTheExpectedBuild(string image, string message)
    {
        using var iso = new SyntheticIso();
        // Past 4 GB, so the executable's offset must not wrap at 32 bits.
        iso.ExecutableSector = 0x200020;
        if (image == "no SYSTEM.CNF")
            iso.SystemConfigName = "README.TXT";
        if (image == "other build")
            iso.Boot = @"BOOT2 = cdrom0:\SLUS_200.00;1";
        if (image == "not ELF")
            iso.Executable[0] = 0;

        var result = await Sly1IsoDetector.DetectAsync(iso.Write(image == "not .iso" ? "image.bin" : "image.iso"));

        Assert.Equal(message, result.Message);
        Assert.Equal(image == "valid", result.IsValid);
        if (result.IsValid)
        {
            // The serial follows the boot name SCUS_971.98.
            Assert.Equal("SCUS-97198", result.Serial);
            // 0x200020 sectors of 2,048 bytes make 0x100010000, which is above 2^32.
            Assert.Equal(0x200020L * 2048, result.ExecutableOffset);
        }
    }
}
