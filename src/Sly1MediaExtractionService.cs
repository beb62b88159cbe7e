/*
 * Copies music, sound banks, voice clips, cutscenes and ambient and prompt audio out of an ISO
 * image into a folder tree under the output directory, in the fixed order that ExtractAsync
 * follows. Media locations come from three places: the hard-coded Music table and splash
 * constants, records read from the executable at fixed virtual addresses that VaOffset turns into
 * ISO offsets, and the embedded dialog table parsed by LoadDialogTable. Every read goes through
 * ReadAtAsync or ReadExeStringAsync on one shared FileStream, and each of them seeks first, so
 * calls must be awaited one after another. VAG clips and PSS cutscenes pass through Sly1AudioCodec
 * before they are written, and progress is reported as an item count.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using File_Extractor_GUI.Models;

namespace File_Extractor_GUI.Services;

public sealed class Sly1MediaExtractionService
{
    /// <summary>
    /// Sector index, byte length and identity value that Descriptor recovers from one 32-byte table
    /// record.
    /// </summary>
    private readonly record struct DescriptorData(uint Sector, uint Size, uint Identity);
    /// <summary>
    /// One row of the embedded dialog table. A Size of zero means the length is taken from the
    /// clip's own header, and Source is the name after DialogAudioSource::, kept as text for the
    /// map file.
    /// </summary>
    private readonly record struct DialogData(
        uint LevelId, uint Sector, uint Size, uint Identity, string Source);

    /// <summary>
    /// A sector number times 2048 gives the byte offset in the ISO.
    /// </summary>
    private const long SectorSize = 2048;
    /// <summary>
    /// VaOffset uses these two bases to turn an executable virtual address into a file offset
    /// inside the executable.
    /// </summary>
    private const uint ElfVirtualBase = 0x00100000;
    private const uint ElfFileBase = 0x00001000;
    /// <summary>
    /// Virtual addresses of tables inside the executable. Each one goes through VaOffset, and the
    /// record count and size are fixed at the call site.
    /// </summary>
    private const uint LevelTableVa = 0x00247AF0;
    private const uint SoundTableVa = 0x00244F40;
    private const uint CommentaryTableVa = 0x00248748;
    private const uint AmbientTableVa = 0x002482D8;
    private const uint CutsceneTableVa = 0x00248490;
    private const uint PromptVa = 0x0026A118;
    /// <summary>
    /// Location of the eighteenth cutscene, which has no entry in the cutscene table.
    /// </summary>
    private const uint SplashSector = 0xC8F03;
    private const uint SplashSize = 0xAB4004;
    /// <summary>
    /// Indexed in step with the seven bank descriptors, so the order and the count of 7 in
    /// ExtractAsync must match this array.
    /// </summary>
    private static readonly string[] BankNames =
    [
        "Common", "Intro", "Underwater", "Muggshot", "Voodoo", "Snow", "Clockwerk"
    ];
    /// <summary>
    /// Several Ids repeat here (for example 0x55, 0x4C and 0x64), so ExtractAsync writes one file
    /// per Id from its first row, while MusicMap.txt still lists every row.
    /// </summary>
    private static readonly (string Name, uint Id, uint Sector, uint Size)[] Music =
    [
        ("Paris, France",0x55,0xC8E0E,0x7A6A0),("The Hideout",0x43,0xD3411,0x6F7A0),
        ("A Cunning Disguise",0x47,0xC4602,0x72324),("A Stealthy Approach",0x51,0xD44ED,0x745F8),
        ("High Class Heist",0x59,0xCDE0B,0x74674),("Into the Machine",0x3F,0xC839D,0x7B414),
        ("Prowling the Grounds",0x44,0xBFA16,0x746D4),("The Eye of the Storm",0x57,0xC354B,0x7A0C4),
        ("The Fire Down Below",0x46,0xC130C,0x775E0),("The Gunboat Graveyard",0x42,0xCAC3D,0x70D4C),
        ("Treasure in the Depths",0x3E,0xD4E9D,0x748F8),("A Rocky Start",0x50,0xBC6B4,0x64A34),
        ("At the Dog Track",0x4E,0xCFBE5,0x726F8),("Back Alley Heist",0x4C,0xC1B99,0x77978),
        ("Boneyard Casino",0x49,0xCF341,0x71A18),("Last Call",0x48,0xC02DE,0x731B8),
        ("Muggshot's Turf",0x40,0xCE9BB,0x5DB18),("Murray's Big Gamble",0x4A,0xCD592,0x767B8),
        ("Straight to the Top",0x4C,0xD04EF,0x77978),("Two to Tango",0x4D,0xD5A8B,0x788FC),
        ("A Deadly Dance",0x68,0xBE35F,0x771E8),("A Ghastly Voyage",0x65,0xC6338,0x76D9C),
        ("A Grave Undertaking",0x55,0xCCD68,0x7A6A0),("Descent into Danger",0x64,0xC25C6,0x6EBB8),
        ("Down Home Cooking",0x62,0xC50BB,0x73978),("Piranha Lake",0x67,0xD4AFA,0x73978),
        ("The Dread Swamp Path",0x60,0xC6D86,0x76A60),("The Lair of the Beast",0x64,0xCB6A5,0x6EBB8),
        ("The Swamp's Dark Center",0x64,0xD1852,0x6EBB8),("A Desperate Race",0x4E,0xCBD9B,0x726F8),
        ("A Perilous Ascent",0x53,0xD2424,0x773CC),("Duel by the Dragon",0x5B,0xBD2A0,0x6DA90),
        ("Flame Fu!",0x56,0xC4B48,0x6EA6C),("Flaming Temple of Flame",0x54,0xBEF0F,0x7737C),
        ("Inside the Stronghold",0x5B,0xC7870,0x6DA90),("Rapid Fire Assault",0x5D,0xC2F89,0x6C2BC),
        ("The King of the Hill",0x5C,0xD2D42,0x78064),("The Unseen Foe",0x44,0xC5A33,0x746D4),
        ("A Daring Rescue",0x38,0xBD8B1,0x788F8),("A Hazardous Path",0x35,0xC3CB5,0x77C7C),
        ("A Strange Reunion",0x34,0xC0AAC,0x95774),("A Temporary Truce",0x39,0xD0BD7,0x74DAC),
        ("Bentley Comes Through",0x36,0xD50F1,0x8C528),("Burning Rubber",0x3A,0xCC1CA,0x77614),
        ("Sinking Peril",0x37,0xD3A9E,0x77F08)
    ];

    public async Task ExtractAsync(string isoPath, string output, long exeIsoOffset,
        IProgress<Sly1ExtractionProgress> progress, CancellationToken ct)
    {
        await using var iso = new FileStream(isoPath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        var dialogs = LoadDialogTable();
        // Music ids are counted as distinct ones, plus 7 banks, 33 commentary records, the dialog
        // rows, 18 cutscenes, 6 ambient clips and 1 prompt. Skipped commentary records still
        // advance done, so done reaches total at the end.
        int total = Music.Select(x => x.Id).Distinct().Count() + 7 + 33 +
                    dialogs.Count + 18 + 6 + 1;
        int done = 0;
        // Report runs before done++, so the count it sends covers the items finished before the
        // named one. The final call sends done equal to total.
        void Report(string item)
        {
            progress?.Report(new Sly1ExtractionProgress(
                item, done, total, done, total));
        }

        var worlds = Path.Combine(output, "Worlds");
        var sounds = Path.Combine(worlds, "Sounds");
        var musicDir = Path.Combine(worlds, "Music");
        Directory.CreateDirectory(musicDir);
        await File.WriteAllLinesAsync(Path.Combine(musicDir, "MusicMap.txt"),
            Music.Select(x => $"{x.Name} | MUSID 0x{x.Id:X} | sector 0x{x.Sector:X} | bytes 0x{x.Size:X}"), ct);
        // GroupBy keeps table order, so First() picks the earliest row for each repeated Id.
        foreach (var track in Music.GroupBy(x => x.Id).Select(x => x.First()))
        {
            Report($"Music / MUSID_{track.Id:X2}.mus");
            await CopyIsoAsync(iso, track.Sector, track.Size, Path.Combine(musicDir, $"MUSID_{track.Id:X2}.mus"), ct);
            done++;
        }

        var banks = await ReadDescriptorsAsync(iso, exeIsoOffset, SoundTableVa, 7, ct);
        var bankDir = Path.Combine(worlds, "Sound Banks");
        Directory.CreateDirectory(bankDir);
        for (int i = 0; i < banks.Count; i++)
        {
            Report($"Sound Banks / {BankNames[i]}.bnk");
            await CopyDescriptorAsync(iso, banks[i], Path.Combine(bankDir, BankNames[i] + ".bnk"), false, ct);
            done++;
        }

        // 33 records of 44 bytes each: level id at 0, duration float bits at 4, a 32-byte
        // descriptor at 8 to 40, and a speaker string pointer at 40.
        var commentaryBytes = await ReadAtAsync(
            iso, VaOffset(exeIsoOffset, CommentaryTableVa), 33 * 44, ct);
        var commentaryDir = Path.Combine(sounds, "Commentary");
        Directory.CreateDirectory(commentaryDir);
        var commentaryMap = new List<string>();
        for (int i = 0; i < 33; i++)
        {
            var entry = commentaryBytes.AsSpan(i * 44, 44);
            var levelId = Le32(entry, 0);
            var duration = BitConverter.Int32BitsToSingle((int)Le32(entry, 4));
            var descriptor = Descriptor(entry[8..40]);
            var speakerVa = Le32(entry, 40);
            // An empty record is skipped rather than thrown, unlike in CopyDescriptorAsync, and it
            // gets no line in CommentaryMap.txt.
            if (descriptor.Sector == 0 || descriptor.Size == 0)
            {
                done++;
                continue;
            }
            // Identity is padded to 4 hex digits and the sector to 6. For example, identity 0x12
            // at sector 0xC8E0E gives VAG_0012_0C8E0E.wav.
            var name = $"VAG_{descriptor.Identity:X4}_{descriptor.Sector:X6}.wav";
            Report($"Sounds / Commentary / {name}");
            var clipBytes = await ReadAtAsync(
                iso, descriptor.Sector * SectorSize, checked((int)descriptor.Size), ct);
            await File.WriteAllBytesAsync(Path.Combine(commentaryDir, name),
                Sly1AudioCodec.DecodeVag(clipBytes), ct);
            // A pointer below ElfVirtualBase, or a string with no terminator within 256 bytes,
            // comes back null and is shown as Unknown.
            var speakers = await ReadExeStringAsync(
                iso, exeIsoOffset, speakerVa, ct);
            // A speaker list that spans several lines is written with the platform line ending, so
            // one map entry can cover several text lines.
            speakers = (speakers ?? "Unknown").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            commentaryMap.Add(
                $"{name} | levelId 0x{levelId:X} | duration {duration.ToString(CultureInfo.InvariantCulture)} | identity 0x{descriptor.Identity:X} | sector 0x{descriptor.Sector:X} | bytes 0x{descriptor.Size:X} | speakers {speakers}");
            done++;
        }
        await File.WriteAllLinesAsync(Path.Combine(commentaryDir, "CommentaryMap.txt"), commentaryMap, ct);
        var levelNames = await ReadLevelNamesAsync(iso, exeIsoOffset, ct);
        var initialized = new HashSet<uint>();
        foreach (var dialog in dialogs)
        {
            // Ids 3 and 4 use fixed names. Other ids are looked up in the level table, and a
            // missing id falls back to Level_ followed by its decimal value.
            string name = dialog.LevelId switch
            {
                3 => "Paris",
                4 => "The Hideout",
                _ => levelNames.GetValueOrDefault(dialog.LevelId, $"Level_{dialog.LevelId}")
            };
            // Ids 3 and 4 shift down to 0, so Episode returns an empty string. Path.Combine skips
            // empty segments, which puts Paris and The Hideout straight under Worlds.
            string episodeName = Episode(dialog.LevelId);
            var dir = Path.Combine(worlds, episodeName, name, "Dialog");
            Directory.CreateDirectory(dir);
            var voice = $"VAG_{dialog.Identity:X4}_{dialog.Sector:X6}.wav";
            Report($"Worlds / {episodeName} / {name} / Dialog / {voice}");
            var clipSize = dialog.Size;
            // With no size in the table, the length is read big-endian at offset 12 of the 48-byte
            // header, and the header itself is added. For example, 0x1000 there gives 0x1030
            // bytes.
            if (clipSize == 0)
            {
                var header = await ReadAtAsync(iso, dialog.Sector * SectorSize, 48, ct);
                clipSize = ReadBe32(header, 12) + 48;
            }
            var clip = await ReadAtAsync(
                iso, dialog.Sector * SectorSize, checked((int)clipSize), ct);
            var voicePath = Path.Combine(dir, voice);
            await File.WriteAllBytesAsync(voicePath, Sly1AudioCodec.DecodeVag(clip), ct);
            // The first clip of each level truncates DialogMap.txt and later ones append to it.
            // The writer is disposed before the stream at the end of each iteration, so every line
            // is flushed before the next open.
            var mode = initialized.Add(dialog.LevelId) ? FileMode.Create : FileMode.Append;
            await using var map = new FileStream(
                Path.Combine(dir, "DialogMap.txt"), mode, FileAccess.Write, FileShare.Read, 4096, true);
            await using var writer = new StreamWriter(map);
            await writer.WriteLineAsync(
                $"{voice} | levelId 0x{dialog.LevelId:X} | identity 0x{dialog.Identity:X} | sector 0x{dialog.Sector:X} | bytes 0x{clipSize:X} | source {dialog.Source}");
            done++;
        }

        // Only 17 records are read from the table. The loop's eighteenth item comes from the
        // splash constants.
        var cutscenes = await ReadDescriptorsAsync(
            iso, exeIsoOffset, CutsceneTableVa, 17, ct);
        var cutsceneDir = Path.Combine(output, "Cutscenes");
        Directory.CreateDirectory(cutsceneDir);
        for (int i = 0; i < 18; i++)
        {
            var d = i == 17
                ? new DescriptorData(SplashSector, SplashSize, 0x344)
                : cutscenes[i];
            // Table entry 0 becomes Cutscene_16, entries 1 to 16 become Cutscene_00 to
            // Cutscene_15, and the splash keeps 17.
            var number = i == 17 ? 17 : (i == 0 ? 16 : i - 1);
            var baseName = $"Cutscene_{number:00}";
            Report("Cutscenes / " + baseName);
            var pss = await ReadAtAsync(iso,
                d.Sector * SectorSize, checked((int)d.Size), ct);
            // The video stream is written as-is to .m2v, and the audio stream to .wav.
            var streams = Sly1AudioCodec.DemuxPss(pss);
            await File.WriteAllBytesAsync(Path.Combine(cutsceneDir, baseName + ".m2v"),
                streams.Video, ct);
            await File.WriteAllBytesAsync(Path.Combine(cutsceneDir, baseName + ".wav"),
                streams.Audio, ct);
            done++;
        }

        // Ambient clips and the prompt are decoded to WAV. A zero descriptor throws in
        // CopyDescriptorAsync and stops the rest of the extraction.
        var ambient = await ReadDescriptorsAsync(
            iso, exeIsoOffset, AmbientTableVa, 6, ct);
        var ambientDir = Path.Combine(sounds, "JLO Ambient");
        Directory.CreateDirectory(ambientDir);
        for (int i = 0; i < ambient.Count; i++)
        {
            var ambientName = $"JloAmbient_{i + 1}.wav";
            Report($"Sounds / JLO Ambient / {ambientName}");
            await CopyDescriptorAsync(
                iso, ambient[i], Path.Combine(ambientDir, ambientName), true, ct);
            done++;
        }

        var prompt = (await ReadDescriptorsAsync(
            iso, exeIsoOffset, PromptVa, 1, ct))[0];
        var promptDir = Path.Combine(sounds, "Prompt");
        Directory.CreateDirectory(promptDir);
        Report("Sounds / Prompt / PromptPrk18.wav");
        await CopyDescriptorAsync(
            iso, prompt, Path.Combine(promptDir, "PromptPrk18.wav"), true, ct);
        done++;

        Report("Media extraction complete");
    }

    /// <summary>
    /// Reads count consecutive 32-byte records in one call, then splits them.
    /// </summary>
    private static async Task<List<DescriptorData>> ReadDescriptorsAsync(
        FileStream iso, long exe, uint va, int count, CancellationToken ct)
    {
        var bytes = await ReadAtAsync(
            iso, VaOffset(exe, va), count * 32, ct);
        var result = new List<DescriptorData>(count);
        for (int i = 0; i < count; i++)
            result.Add(Descriptor(bytes.AsSpan(i * 32, 32)));
        return result;
    }

    /// <summary>
    /// Each field is the XOR of two little-endian words: 0 with 20 for sector, 4 with 28 for size,
    /// and 8 with 24 for identity. If the second word is zero, the first passes through unchanged.
    /// </summary>
    private static DescriptorData Descriptor(ReadOnlySpan<byte> d) =>
        new(
            Le32(d, 0) ^ Le32(d, 20),
            Le32(d, 4) ^ Le32(d, 28),
            Le32(d, 8) ^ Le32(d, 24));

    /// <summary>
    /// When wav is true the bytes are decoded from VAG first; otherwise they are copied raw. The
    /// checked cast throws on sizes above int.MaxValue instead of going negative.
    /// </summary>
    private static async Task CopyDescriptorAsync(
        FileStream iso, DescriptorData d, string path, bool wav,
        CancellationToken ct)
    {
        if (d.Sector == 0 || d.Size == 0)
            throw new InvalidDataException("Invalid media descriptor.");

        var bytes = await ReadAtAsync(
            iso, d.Sector * SectorSize, checked((int)d.Size), ct);
        byte[] output = wav ? Sly1AudioCodec.DecodeVag(bytes) : bytes;
        await File.WriteAllBytesAsync(path, output, ct);
    }

    private static async Task CopyIsoAsync(FileStream iso, uint sector, uint size,
        string path, CancellationToken ct)
    {
        // sector is uint and SectorSize is long, so the product is computed as long and does not
        // wrap. For example, 0xC8F03 * 2048 = 0x64781800.
        var bytes = await ReadAtAsync(
            iso, sector * SectorSize, checked((int)size), ct);
        await File.WriteAllBytesAsync(path, bytes, ct);
    }

    /// <summary>
    /// For example, LevelTableVa gives exe + 0x147AF0 + 0x1000 = exe + 0x148AF0.
    /// </summary>
    private static long VaOffset(long exe, uint va) =>
        exe + (va - ElfVirtualBase) + ElfFileBase;

    /// <summary>
    /// Returns exactly size bytes from offset, or throws.
    /// </summary>
    private static async Task<byte[]> ReadAtAsync(
        FileStream stream, long offset, int size, CancellationToken ct)
    {
        // Comparing size with Length minus offset avoids adding offset and size together, so no
        // overflow can slip past the range check.
        if (offset < 0 || size < 0 || offset > stream.Length || size > stream.Length - offset)
            throw new EndOfStreamException("Media points outside the ISO.");

        var result = new byte[size];
        // The stream position is shared state, so each read seeks first and concurrent calls would
        // corrupt each other.
        stream.Seek(offset, SeekOrigin.Begin);
        int total = 0;
        while (total < size)
        {
            int read = await stream.ReadAsync(result.AsMemory(total), ct);
            // A zero-length read before the buffer fills means the data ended early, so it throws
            // rather than returning a partly zero buffer.
            if (read == 0) throw new EndOfStreamException();
            total += read;
        }
        return result;
    }

    /// <summary>
    /// Reads a NUL-terminated ASCII string one byte at a time, up to 256 bytes.
    /// </summary>
    private static async Task<string?> ReadExeStringAsync(FileStream iso, long exe, uint va,
        CancellationToken ct)
    {
        // The va minus ElfVirtualBase step in VaOffset is unsigned, so a lower address would wrap
        // to a huge offset. Such pointers return null instead.
        if (va < ElfVirtualBase) return null;
        var bytes = new List<byte>();
        iso.Seek(VaOffset(exe, va), SeekOrigin.Begin);
        var one = new byte[1];
        for (int i = 0; i < 256; i++)
        {
            if (await iso.ReadAsync(one.AsMemory(), ct) != 1) return null;
            if (one[0] == 0) return Encoding.ASCII.GetString(bytes.ToArray());
            bytes.Add(one[0]);
        }
        return null;
    }

    /// <summary>
    /// 46 records of 44 bytes each, with the level id at offset 32 and a name pointer at 36.
    /// </summary>
    private static async Task<Dictionary<uint, string>> ReadLevelNamesAsync(
        FileStream iso, long exe, CancellationToken ct)
    {
        var table = await ReadAtAsync(
            iso, VaOffset(exe, LevelTableVa), 46 * 44, ct);
        var result = new Dictionary<uint, string>();
        for (int i = 0; i < 46; i++)
        {
            var entry = table.AsSpan(i * 44, 44);
            uint id = Le32(entry, 32);
            var name = await ReadExeStringAsync(
                iso, exe, Le32(entry, 36), ct);
            // For a repeated id the first non-blank name wins, and names are sanitized so they can
            // be used as folder names.
            if (!string.IsNullOrWhiteSpace(name) && !result.ContainsKey(id))
                result.Add(id, Sanitize(name));
        }
        return result;
    }

    /// <summary>
    /// Replaces characters not allowed in paths, and control characters, with underscores, then
    /// trims trailing spaces and dots. For example, "A:B. " becomes "A_B", and a name left blank
    /// becomes Unnamed Level.
    /// </summary>
    private static string Sanitize(string name)
    {
        var chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*' ||
                char.IsControl(chars[i]))
                chars[i] = '_';
        name = new string(chars).TrimEnd(' ', '.');
        return string.IsNullOrWhiteSpace(name) ? "Unnamed Level" : name;
    }

    private static uint Le32(ReadOnlySpan<byte> d, int o)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(o, 4));
    }

    /// <summary>
    /// Big-endian, unlike the executable tables, because it reads the size field of a VAG header.
    /// </summary>
    private static uint ReadBe32(byte[] d, int o)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o, 4));
    }

    /// <summary>
    /// Uses the high byte of the level id. For example, 0x203 shifts to 2 and gives Sunset Snake
    /// Eyes, and any unlisted value gives an empty string.
    /// </summary>
    private static string Episode(uint id) => (id >> 8) switch
    {
        1 => "Tide of Terror",
        2 => "Sunset Snake Eyes",
        3 => "Vicious Voodoo",
        4 => "Fire in the sky",
        5 => "The Cold Heart of Hate",
        _ => string.Empty
    };

    private static List<DialogData> LoadDialogTable()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Single throws if no embedded resource, or more than one, ends with this name.
        var name = asm.GetManifestResourceNames().Single(x =>
            x.EndsWith("DialogAudioTable.inc", StringComparison.OrdinalIgnoreCase));
        using var reader = new StreamReader(asm.GetManifestResourceStream(name)!);
        var text = reader.ReadToEnd();
        // Matches entries of the form {a, b, c, d, DialogAudioSource::Name} with an optional 0x on
        // each number. Text that does not fit the pattern is skipped silently, and the fields map
        // in order to LevelId, Sector, Size and Identity.
        var regex = new Regex(
            @"\{\s*(?:0x)?([0-9A-F]+),\s*(?:0x)?([0-9A-F]+),\s*(?:0x)?([0-9A-F]+),\s*(?:0x)?([0-9A-F]+),\s*DialogAudioSource::(\w+)\s*\}",
            RegexOptions.IgnoreCase);
        var result = new List<DialogData>();
        foreach (Match m in regex.Matches(text))
        {
            result.Add(new DialogData(
                ParseHex(m.Groups[1].Value), ParseHex(m.Groups[2].Value),
                ParseHex(m.Groups[3].Value), ParseHex(m.Groups[4].Value),
                m.Groups[5].Value));
        }
        return result;
    }

    /// <summary>
    /// NumberStyles.HexNumber rejects a 0x prefix, which is why the regex leaves it out of the
    /// capture groups. Values longer than 8 hex digits throw OverflowException.
    /// </summary>
    private static uint ParseHex(string value)
    {
        return uint.Parse(value, NumberStyles.HexNumber,
            CultureInfo.InvariantCulture);
    }
}
