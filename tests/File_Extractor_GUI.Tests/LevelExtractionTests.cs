/*
 * Runs the level extractor on synthetic images and checks three things: the decompressed .brx
 * files it writes, a copy that reads past the 8 KB window, and a row whose size unmasks to zero.
 * Each test writes the image, lets the detector find the executable offset, then hands that offset
 * to the extractor.
 */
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
        // Row 5 (id 0x105, name Map5) and row 0 (id 3) each decompress to their four literals
        // repeated, and land under Tide of Terror and Paris.
        Assert.Equal(SyntheticIso.LevelBytes(5), File.ReadAllBytes(Path.Combine(worlds, "Tide of Terror", "Map5", "Map5.brx")));
        Assert.Equal(SyntheticIso.LevelBytes(0), File.ReadAllBytes(Path.Combine(worlds, "Paris", "Paris.brx")));
        // Row 1's name pointer 0x50 lies below the executable and row 2's name is Bad:Name?; both
        // still get a folder, as Level_1 and Bad_Name_.
        Assert.True(File.Exists(Path.Combine(worlds, "Sunset Snake Eyes", "Level_1", "Level_1.brx")));
        Assert.True(File.Exists(Path.Combine(worlds, "Tide of Terror", "Bad_Name_", "Bad_Name_.brx")));
        var last = reports[^1];
        // The last report must count all 46 rows and have reached its byte total.
        Assert.Equal((46, 46), (last.Done, last.Total));
        Assert.Equal(last.TotalBytes, last.ProcessedBytes);
    }

    [Fact]
    public async Task ExtractLevelsRepeatsTheBytesJustWrittenWhenARunCrossesTheEightKilobyteWindow()
    {
        using var iso = new SyntheticIso();
        iso.AddLevels();
        // 8,190 literals, then a run of 10 copied from position 8,189 (length bits 7), which
        // crosses the window's end and must read back the bytes it has just written.
        var literals = Enumerable.Range(0, 8190).Select(i => (byte)(i % 251 + 1)).ToArray();
        // Chunk(8) gives 1,023 groups of eight, each behind flag 0xFF, then the last six literals
        // behind 0x3F followed by the two reference bytes.
        var compressed = literals.Chunk(8).SelectMany(group => group.Length == 8
            ? [0xFF, .. group]
            : new byte[] { 0x3F }.Concat(group).Concat(new byte[] { 0xFD, 0xFF })).ToArray();
        var row = SyntheticIso.LevelTableVa + 5 * 44;
        // Row 5 keeps the keys AddLevels put at words 20 and 28, so its sector and size unmask to
        // the new data.
        iso.PutWord(row, iso.AddData(compressed) ^ 0x2468ACE0);
        iso.PutWord(row + 4, (uint)compressed.Length ^ 0x0F0F0F0F);
        var path = iso.Write();
        var result = await Sly1IsoDetector.DetectAsync(path);

        await new Sly1ExtractionService().ExtractLevelsAsync(path, iso.Folder, result.ExecutableOffset);

        var level = File.ReadAllBytes(Path.Combine(iso.Folder, "Worlds", "Tide of Terror", "Map5", "Map5.brx"));
        // The 10 copies take the output to 8,200 bytes; each copy reads the byte written just
        // before it, so all of them equal literals[^1].
        Assert.Equal([.. literals, .. Enumerable.Repeat(literals[^1], 10)], level);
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
