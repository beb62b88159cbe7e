using File_Extractor_GUI.Services;

namespace File_Extractor_GUI.Tests;

public sealed class LevelExtractionTests
{
    [Fact]
    public async Task ExtractLevelsWritesEachDecompressedLevelUnderItsEpisode()
    {
        using var iso = new SyntheticIso();
        iso.AddLevels();
        var path = iso.Write();
        var result = await Sly1IsoDetector.DetectAsync(path);
        var reports = new Reports();

        await new Sly1ExtractionService().ExtractLevelsAsync(path, iso.Folder, result.ExecutableOffset, reports);

        var worlds = Path.Combine(iso.Folder, "Worlds");
        Assert.Equal(SyntheticIso.LevelBytes(5), File.ReadAllBytes(Path.Combine(worlds, "Tide of Terror", "Map5", "Map5.brx")));
        Assert.Equal(SyntheticIso.LevelBytes(0), File.ReadAllBytes(Path.Combine(worlds, "Paris", "Paris.brx")));
        Assert.True(File.Exists(Path.Combine(worlds, "Sunset Snake Eyes", "Level_1", "Level_1.brx")));
        Assert.True(File.Exists(Path.Combine(worlds, "Tide of Terror", "Bad_Name_", "Bad_Name_.brx")));
        var last = reports[^1];
        Assert.Equal((46, 46), (last.Done, last.Total));
        Assert.Equal(last.TotalBytes, last.ProcessedBytes);
    }

    [Fact]
    public async Task ExtractLevelsRejectsALevelWhoseSizeUnmasksToZero()
    {
        using var iso = new SyntheticIso();
        iso.AddLevels();
        // Word 4 equal to its key at word 28 unmasks to a size of 0.
        iso.PutWord(SyntheticIso.LevelTableVa + 5 * 44 + 4, 0x0F0F0F0F);
        var path = iso.Write();
        var result = await Sly1IsoDetector.DetectAsync(path);

        await Assert.ThrowsAsync<InvalidDataException>(
            () => new Sly1ExtractionService().ExtractLevelsAsync(path, iso.Folder, result.ExecutableOffset));
    }
}
