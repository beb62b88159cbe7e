/*
 * Checks media extraction from a synthetic image end to end, and the audio codec on its own with
 * hand-built VAG and PSS data. The codec tests trace the predictor arithmetic and the channel
 * interleaving, and the last test expects a zeroed bank descriptor to be rejected.
 */
using System.Buffers.Binary;
using File_Extractor_GUI.Services;

namespace File_Extractor_GUI.Tests;

public sealed class MediaExtractionTests
{
    [Fact]
    public async Task ExtractWritesMusicBanksCommentaryCutscenesAmbientAndPrompt()
    {
        using var iso = new SyntheticIso();
        iso.AddLevels();
        iso.AddMedia();
        var path = iso.Write();
        var result = await Sly1IsoDetector.DetectAsync(path);
        var reports = new Reports();

        await new Sly1MediaExtractionService().ExtractAsync(path, iso.Folder, result.ExecutableOffset, reports, default);

        var worlds = Path.Combine(iso.Folder, "Worlds");
        Assert.Equal(45, File.ReadAllLines(Path.Combine(worlds, "Music", "MusicMap.txt")).Length);
        Assert.Equal(38, Directory.GetFiles(Path.Combine(worlds, "Music"), "*.mus").Length);
        // Bank 3 is written unchanged as Muggshot.bnk.
        Assert.Equal(SyntheticIso.BankBytes(3), File.ReadAllBytes(Path.Combine(worlds, "Sound Banks", "Muggshot.bnk")));

        var commentary = Path.Combine(worlds, "Sounds", "Commentary");
        // The clip's frame has predictor 0 and shift 12, and byte 0x21 holds nibble 1, then nibble
        // 2, so it decodes to 1, 2 and then zeros.
        Assert.Equal(new short[] { 1, 2, 0 }, SyntheticIso.Samples(File.ReadAllBytes(Path.Combine(commentary, "VAG_0012_001100.wav")))[..3]);
        // The names match each row's identity and sector: 0x12 at 0x1100 for row 0, and 0x34 at
        // 0x1200 for row 4.
        Assert.True(File.Exists(Path.Combine(commentary, "VAG_0034_001200.wav")));
        var map = File.ReadAllLines(Path.Combine(commentary, "CommentaryMap.txt"));
        Assert.Equal(2, map.Length);
        // Row 0 carries level id 0x101 and the float 1.5; row 4 has no speaker pointer, so its
        // line ends with Unknown.
        Assert.StartsWith("VAG_0012_001100.wav | levelId 0x101 | duration 1.5 |", map[0]);
        Assert.EndsWith("speakers Sly", map[0]);
        Assert.EndsWith("speakers Unknown", map[1]);

        var cutscenes = Path.Combine(iso.Folder, "Cutscenes");
        Assert.Equal(new byte[] { 9, 8, 7 }, File.ReadAllBytes(Path.Combine(cutscenes, "Cutscene_16.m2v")));
        var cutsceneAudio = File.ReadAllBytes(Path.Combine(cutscenes, "Cutscene_16.wav"));
        // Byte 24 of the WAV header is the sample rate; the cutscene's SShd header names 48000,
        // and its one ADPCM frame decodes like the commentary clip.
        Assert.Equal(48000, BinaryPrimitives.ReadInt32LittleEndian(cutsceneAudio.AsSpan(24)));
        Assert.Equal(new short[] { 1, 2, 0 }, SyntheticIso.Samples(cutsceneAudio)[..3]);

        Assert.Equal(6, Directory.GetFiles(Path.Combine(worlds, "Sounds", "JLO Ambient"), "JloAmbient_*.wav").Length);
        var prompt = File.ReadAllBytes(Path.Combine(worlds, "Sounds", "Prompt", "PromptPrk18.wav"));
        // The prompt sits at sector 0x200010, past 4 GB; its nibble 7 with shift 12 gives a first
        // sample of 7.
        Assert.Equal(11025, BinaryPrimitives.ReadInt32LittleEndian(prompt.AsSpan(24)));
        Assert.Equal(7, SyntheticIso.Samples(prompt)[0]);
        Assert.Equal(reports[^1].Total, reports[^1].Done);
    }

    [Fact]
    public void DecodeVagAppliesPredictorAndShift()
    {
        // Predictor 2 (115, -52), shift 10: nibbles 4 and -1, then zeros, worked out by hand.
        var wav = Sly1AudioCodec.DecodeVag(SyntheticIso.Vag(22050, 0x2A, 0xF4));

        Assert.Equal(22050, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24)));
        // Sample 1 is -4096 >> 10 = -4 plus (16*115+32) >> 6 = 29, giving 25; sample 2 is (25*115
        // - 16*52 + 32) >> 6 = 32.
        Assert.Equal(new short[] { 16, 25, 32, 37 }, SyntheticIso.Samples(wav)[..4]);
        Assert.Equal(28, SyntheticIso.Samples(wav).Length);
    }

    [Fact]
    public void DemuxPssJoinsVideoAndInterleavesTwoChannels()
    {
        // 16-bit PCM, two channels, 4-byte blocks: left 1, 2 then right -1, -2.
        var audio = SyntheticIso.Chunk("SShd", 24, 0x01, 44100, 2, 4).Concat(SyntheticIso.Chunk("SSbd", 8))
            .Concat(new byte[] { 1, 0, 2, 0, 0xFF, 0xFF, 0xFE, 0xFF }).ToArray();
        // The 0xBE packet is neither 0xE0 nor 0xBD, so its two 0xFF bytes go to neither stream;
        // the 0xBD payload's leading 0 is its substream id and is dropped.
        var pss = SyntheticIso.Pss(
            SyntheticIso.Pes(0xE0, [1, 2, 3]),
            [0, 0, 1, 0xBE, 0, 2, 0xFF, 0xFF],
            SyntheticIso.Pes(0xBD, [0, .. audio]),
            SyntheticIso.Pes(0xE0, [4]));

        var (video, wav) = Sly1AudioCodec.DemuxPss(pss);

        Assert.Equal(new byte[] { 1, 2, 3, 4 }, video);
        // Offset 22 of the WAV header is the channel count.
        Assert.Equal(2, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22)));
        Assert.Equal(new short[] { 1, -1, 2, -2 }, SyntheticIso.Samples(wav));
        // A stream without an SShd header gives empty audio rather than an error.
        Assert.Empty(Sly1AudioCodec.DemuxPss(SyntheticIso.Pss(SyntheticIso.Pes(0xE0, [1]))).Audio);
    }

    [Fact]
    public async Task ExtractRejectsABankDescriptorOfZeros()
    {
        using var iso = new SyntheticIso();
        iso.AddMedia();
        // Bank 0 unmasks to sector 0 and size 0.
        iso.PutDescriptor(SyntheticIso.BankTableVa, 0, 0);
        var path = iso.Write();
        var result = await Sly1IsoDetector.DetectAsync(path);

        await Assert.ThrowsAsync<InvalidDataException>(
            () => new Sly1MediaExtractionService().ExtractAsync(path, iso.Folder, result.ExecutableOffset, new Reports(), default));
    }
}
