/*
 * Extracts level archives from a disc image. It reads a fixed table of level entries from the game
 * executable inside the ISO, removes the XOR keys from each entry's sector and size, and
 * decompresses each level's data into a Worlds folder grouped by episode. ExtractLevelsAsync first
 * validates and names every entry, then reads each level, decompresses it and hands it to
 * BrxRebuildService. The table, name and level reads all seek on the one FileStream, so they must
 * run strictly one after another. Decompress is a self-contained LZ-style decoder that works on an
 * 8192-byte window.
 */
using System.Buffers.Binary;
using System.Text;
using File_Extractor_GUI.Models;

namespace File_Extractor_GUI.Services;

public sealed class Sly1ExtractionService
{
    private const int LevelCount = 46;
    private const int LevelInfoSize = 44;
    private const int SectorSize = 2048;
    private const int ChunkSize = 8192;
    private const int MaximumMatchLength = 10;
    private const int MaximumLevelNameLength = 256;
    private const int MaximumCompressedLevelSize = 256 * 1024 * 1024;
    private const uint LevelTableVirtualAddress = 2_390_768;
    private const uint ElfSegmentVirtualAddress = 0x00100000;
    private const uint ElfSegmentFileOffset = 0x1000;

    /// <summary>
    /// Executable virtual addresses map to file offsets by subtracting the segment's load address
    /// and adding its file offset. This value is the table's offset within the executable, so
    /// callers still add where the executable starts in the ISO.
    /// </summary>
    private static readonly long LevelTableExecutableOffset =
        checked(LevelTableVirtualAddress - ElfSegmentVirtualAddress + ElfSegmentFileOffset);

    public async Task ExtractLevelsAsync(
        string isoPath,
        string outputFolder,
        long executableIsoOffset,
        IProgress<Sly1ExtractionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(isoPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);

        var worldsDirectory = Path.Combine(outputFolder, "Worlds");
        Directory.CreateDirectory(worldsDirectory);

        await using var iso = new FileStream(
            isoPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            useAsync: true);

        // The whole table is read in one call: 46 entries of 44 bytes each, 2024 bytes.
        var tableBytes = new byte[LevelCount * LevelInfoSize];
        await ReadExactlyAtAsync(iso, executableIsoOffset + LevelTableExecutableOffset, tableBytes, cancellationToken);

        var levels = new List<LevelEntry>(LevelCount);
        long totalCompressedBytes = 0;

        // This first pass validates and names every entry before anything is written. A bad entry
        // anywhere aborts the run with no partial output, and the byte total for progress is known
        // up front.
        for (var index = 0; index < LevelCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = ParseLevelEntry(tableBytes.AsSpan(index * LevelInfoSize, LevelInfoSize));
            // Sector and size are stored XORed with per-entry keys, and XOR with the same key
            // restores them.
            var sectorLba = entry.EncryptedSector ^ entry.SectorKey;
            var compressedSize = entry.EncryptedSize ^ entry.SizeKey;

            if (compressedSize is 0 or > MaximumCompressedLevelSize)
            {
                throw new InvalidDataException(
                    $"Level {index} has an invalid compressed size: {compressedSize}.");
            }

            // Sectors are 2048 bytes, so sector 100 starts at byte 204800. The size test subtracts
            // rather than adds, so the sum cannot overflow.
            var dataOffset = (long)sectorLba * SectorSize;
            if (dataOffset < 0 || dataOffset > iso.Length || compressedSize > iso.Length - dataOffset)
            {
                throw new InvalidDataException($"Level {index} points outside the ISO.");
            }

            var executableName = await ReadExecutableStringAsync(
                iso,
                executableIsoOffset,
                entry.LevelNameVirtualAddress,
                cancellationToken);
            // A missing or unreadable name falls back to Level_ plus the table index.
            var name = SanitizeFileName(string.IsNullOrWhiteSpace(executableName)
                ? $"Level_{index}"
                : executableName);
            // Only the low 16 bits are compared, and the fixed name replaces whatever the
            // executable gave.
            var lowLevelId = entry.LevelId & ushort.MaxValue;
            if (lowLevelId == 3)
                name = "Paris";

            levels.Add(new LevelEntry(
                entry.LevelId,
                name,
                dataOffset,
                checked((int)compressedSize)));

            totalCompressedBytes = checked(totalCompressedBytes + compressedSize);
        }

        // In this second pass, progress is reported before reading, before rebuilding and after
        // each level. The completed count and the compressed bytes advance only in the last
        // report.
        long processedBytes = 0;
        for (var index = 0; index < levels.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var level = levels[index];

            progress?.Report(new Sly1ExtractionProgress(
                $"Worlds / {GetEpisodeName(level.LevelId)} / {level.Name}",
                index,
                levels.Count,
                processedBytes,
                totalCompressedBytes));

            var compressed = new byte[level.CompressedSize];
            await ReadExactlyAtAsync(iso, level.DataOffset, compressed, cancellationToken);
            var decompressed = Decompress(compressed, cancellationToken);

            // When GetEpisodeName returns an empty string, Path.Combine yields the Worlds folder
            // itself, so the level folder sits directly under it.
            var levelDirectory = Path.Combine(GetEpisodeDirectory(worldsDirectory, level.LevelId), level.Name);
            Directory.CreateDirectory(levelDirectory);
            var outputPath = Path.Combine(levelDirectory, level.Name + ".brx");

            progress?.Report(new Sly1ExtractionProgress(
                $"Rebuilding Worlds / {GetEpisodeName(level.LevelId)} / {level.Name}",
                index,
                levels.Count,
                processedBytes,
                totalCompressedBytes));

            await BrxRebuildService.RebuildAsync(decompressed, outputPath, cancellationToken);

            processedBytes += level.CompressedSize;

            progress?.Report(new Sly1ExtractionProgress(
                $"Worlds / {GetEpisodeName(level.LevelId)} / {level.Name}",
                index + 1,
                levels.Count,
                processedBytes,
                totalCompressedBytes));
        }
    }

    private readonly record struct LevelEntry(
        uint LevelId,
        string Name,
        long DataOffset,
        int CompressedSize);

    private readonly record struct ParsedLevelEntry(
        uint EncryptedSector,
        uint EncryptedSize,
        uint SectorKey,
        uint SizeKey,
        uint LevelId,
        uint LevelNameVirtualAddress);

    /// <summary>
    /// Takes six little-endian fields at byte offsets 0, 4, 20, 28, 32 and 36 of a 44-byte entry;
    /// the other bytes of the entry are not read.
    /// </summary>
    private static ParsedLevelEntry ParseLevelEntry(ReadOnlySpan<byte> data)
    {
        return new ParsedLevelEntry(
            ReadUInt32(data, 0),
            ReadUInt32(data, 4),
            ReadUInt32(data, 20),
            ReadUInt32(data, 28),
            ReadUInt32(data, 32),
            ReadUInt32(data, 36));
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, sizeof(uint)));
    }

    /// <summary>
    /// Reads a NUL-terminated ASCII string at a virtual address inside the executable, using the
    /// same address mapping as the level table. It returns null for addresses below the segment
    /// base, for positions past the ISO end, on a short read, or when no terminator appears within
    /// 256 bytes. It moves the shared stream position.
    /// </summary>
    private static async Task<string?> ReadExecutableStringAsync(
        FileStream iso,
        long executableIsoOffset,
        uint virtualAddress,
        CancellationToken cancellationToken)
    {
        if (virtualAddress < ElfSegmentVirtualAddress)
            return null;

        var executableOffset = checked((long)virtualAddress - ElfSegmentVirtualAddress + ElfSegmentFileOffset);
        var isoOffset = executableIsoOffset + executableOffset;

        if (isoOffset < 0 || isoOffset >= iso.Length)
            return null;

        var bytes = new List<byte>(64);
        var oneByte = new byte[1];
        iso.Seek(isoOffset, SeekOrigin.Begin);

        for (var index = 0; index < MaximumLevelNameLength; index++)
        {
            if (await iso.ReadAsync(oneByte, cancellationToken) != 1)
                return null;

            if (oneByte[0] == 0)
                return Encoding.ASCII.GetString(bytes.ToArray());

            bytes.Add(oneByte[0]);
        }

        return null;
    }

    /// <summary>
    /// Each flag byte carries eight bits, least significant first. A set bit copies one literal
    /// byte. A clear bit reads a two-byte little-endian pair holding a 13-bit window position and a
    /// 3-bit length. Truncated input stops decoding and keeps whatever output was already produced.
    /// </summary>
    private static byte[] Decompress(ReadOnlySpan<byte> input, CancellationToken cancellationToken)
    {
        using var output = new MemoryStream(Math.Max(input.Length * 3, ChunkSize));
        // The window has room for 8192 bytes plus one maximum match. It starts zero-filled, so a
        // match that points at positions not yet written copies zeros.
        var window = new byte[ChunkSize + MaximumMatchLength];
        var writeIndex = 0;
        var inputIndex = 0;
        uint flags = 0;

        while (inputIndex < input.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // OR-ing 0xFF00 into a loaded flag byte keeps bit 8 set for eight shifts, so a new
            // flag byte is read every eight items. The initial zero forces a read on the first
            // pass.
            flags >>= 1;
            if ((flags & 0x100) == 0)
            {
                if (inputIndex >= input.Length)
                    break;

                flags = 0xFF00u | input[inputIndex++];
            }

            if (inputIndex >= input.Length)
                break;

            var value = input[inputIndex++];
            if ((flags & 1) != 0)
            {
                window[writeIndex++] = value;
            }
            else
            {
                if (inputIndex >= input.Length)
                    break;

                var second = input[inputIndex++];
                // For bytes 0x05 and 0x20, pair is 0x2005, giving source 5 and length 1 + 3 = 4.
                // Lengths therefore range from 3 to 10.
                var pair = value | (second << 8);
                var source = pair & 0x1FFF;
                var length = (pair >> 13) + 3;

                for (var index = 0; index < length; index++)
                {
                    // Positions already rewritten past ChunkSize are read from there, so a match
                    // that crosses the window's end repeats the bytes it has just written.
                    var position = source++ & 0x1FFF;
                    if (position < writeIndex - ChunkSize)
                        position += ChunkSize;

                    window[writeIndex++] = window[position];
                }
            }

            // Once at least 8192 bytes are in the window, the full chunk is written. Any overflow
            // from the last match, at most 9 bytes, moves to the start, which keeps window offsets
            // aligned with the 13-bit positions.
            if (writeIndex >= ChunkSize)
            {
                output.Write(window, 0, ChunkSize);
                var remaining = writeIndex - ChunkSize;
                if (remaining > 0)
                    Buffer.BlockCopy(window, ChunkSize, window, 0, remaining);
                writeIndex = remaining;
            }
        }

        // Flushes the partial final chunk; this writes zero bytes when the output length is a
        // multiple of 8192.
        output.Write(window, 0, writeIndex);
        return output.ToArray();
    }

    /// <summary>
    /// Reads exactly destination.Length bytes at offset, looping because ReadAsync may return fewer
    /// bytes than asked. The bounds test is written so it cannot overflow.
    /// </summary>
    private static async Task ReadExactlyAtAsync(
        FileStream stream,
        long offset,
        byte[] destination,
        CancellationToken cancellationToken)
    {
        if (offset < 0 || offset > stream.Length || destination.Length > stream.Length - offset)
            throw new EndOfStreamException("The requested data is outside the ISO.");

        stream.Seek(offset, SeekOrigin.Begin);
        var totalRead = 0;
        while (totalRead < destination.Length)
        {
            var bytesRead = await stream.ReadAsync(destination.AsMemory(totalRead), cancellationToken);
            if (bytesRead == 0)
                throw new EndOfStreamException("Unexpected end of ISO.");

            totalRead += bytesRead;
        }
    }

    /// <summary>
    /// Replaces reserved path characters and control characters with underscores and trims trailing
    /// spaces and dots, so "a:b." becomes "a_b". A result that is empty or blank becomes Unnamed
    /// Level.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var characters = name.ToCharArray();
        for (var index = 0; index < characters.Length; index++)
        {
            if (IsUnsafeFileNameCharacter(characters[index]))
                characters[index] = '_';
        }

        var safeName = new string(characters).TrimEnd(' ', '.');
        return string.IsNullOrWhiteSpace(safeName) ? "Unnamed Level" : safeName;
    }

    private static bool IsUnsafeFileNameCharacter(char character)
    {
        return character is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*' ||
               char.IsControl(character);
    }

    private static string GetEpisodeDirectory(string worldsDirectory, uint levelId)
    {
        return Path.Combine(worldsDirectory, GetEpisodeName(levelId));
    }

    /// <summary>
    /// Uses all bits above the low byte, so 0x0203 maps to Sunset Snake Eyes. Any value outside 1
    /// to 5, such as 0x10103, gives an empty string.
    /// </summary>
    private static string GetEpisodeName(uint levelId)
    {
        return (levelId >> 8) switch
        {
            1 => "Tide of Terror",
            2 => "Sunset Snake Eyes",
            3 => "Vicious Voodoo",
            4 => "Fire in the sky",
            5 => "The Cold Heart of Hate",
            _ => string.Empty,
        };
    }
}
