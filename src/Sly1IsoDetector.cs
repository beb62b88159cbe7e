/*
 * Checks whether an .iso file is the expected PlayStation 2 disc by walking its ISO9660
 * structures. DetectAsync reads the primary volume descriptor at sector 16, takes the root
 * directory record embedded in it, loads the root directory, reads SYSTEM.CNF from it and matches
 * its BOOT2 line against the expected executable name. That file's first four bytes must then be
 * the ELF magic. Failed checks and I/O, access or argument errors become a result with IsValid
 * false and a message. ReadExactlyAtAsync performs every positioned read and reports a short read
 * as false.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace File_Extractor_GUI.Services;

public static partial class Sly1IsoDetector
{
    private const int SectorSize = 2048;
    private const int PrimaryVolumeDescriptorSector = 16;
    /// <summary>
    /// Reported only in the successful result; nothing on the disc is compared against it.
    /// </summary>
    private const string ExpectedSerial = "SCUS-97198";
    private const string ExpectedExecutable = "SCUS_971.98";

    public static async Task<Sly1IsoDetectionResult> DetectAsync(string isoPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(isoPath))
            return Invalid("The selected ISO no longer exists.");
        if (!string.Equals(Path.GetExtension(isoPath), ".iso", StringComparison.OrdinalIgnoreCase))
            return Invalid("Select a PlayStation 2 ISO file.");

        try
        {
            await using FileStream stream = new(
                isoPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                useAsync: true);

            byte[] volumeDescriptor = new byte[SectorSize];
            if (!await ReadExactlyAtAsync(stream, PrimaryVolumeDescriptorSector * SectorSize, volumeDescriptor, cancellationToken))
                return Invalid("The ISO is too small or could not be read.");

            // Byte 0 is the descriptor type (1 means primary), bytes 1-5 the standard identifier
            // and byte 6 the descriptor version.
            if (volumeDescriptor[0] != 1 ||
                Encoding.ASCII.GetString(volumeDescriptor, 1, 5) != "CD001" ||
                volumeDescriptor[6] != 1)
                return Invalid("The image does not contain a valid ISO9660 filesystem.");

            // In a primary volume descriptor, the 34-byte root directory record starts at byte
            // 156.
            IsoDirectoryRecord? rootRecord = ReadDirectoryRecord(volumeDescriptor, 156);
            if (rootRecord is not { IsDirectory: true })
                return Invalid("The ISO9660 root directory is invalid.");

            byte[] rootDirectory = new byte[rootRecord.Value.DataLength];
            // A uint multiplied by an int is promoted to long in C#, so this offset is computed in
            // 64 bits.
            if (!await ReadExactlyAtAsync(
                    stream,
                    rootRecord.Value.ExtentSector * SectorSize,
                    rootDirectory,
                    cancellationToken))
                return Invalid("The ISO9660 root directory could not be read.");

            // Only root entries are searched, so a SYSTEM.CNF or executable in a subdirectory
            // counts as not found.
            List<IsoDirectoryRecord> entries = ReadDirectory(rootDirectory);
            IsoDirectoryRecord? systemConfig = FindFile(entries, "SYSTEM.CNF");
            if (systemConfig is null)
                return Invalid("SYSTEM.CNF was not found in the ISO.");

            byte[] configData = new byte[systemConfig.Value.DataLength];
            if (!await ReadExactlyAtAsync(
                    stream,
                    systemConfig.Value.ExtentSector * SectorSize,
                    configData,
                    cancellationToken))
                return Invalid("SYSTEM.CNF could not be read.");

            string config = Encoding.ASCII.GetString(configData);
            Match bootMatch = BootExecutableRegex().Match(config);
            if (!bootMatch.Success)
                return Invalid("SYSTEM.CNF does not contain a valid BOOT2 entry.");

            // The regex group already stops at ';', so normalization mainly strips any folder
            // prefix: "cdrom0:\DATA\SCUS_971.98;1" captures "DATA\SCUS_971.98" and yields
            // "SCUS_971.98".
            string bootExecutable = NormalizeIsoName(bootMatch.Groups[1].Value);
            if (!string.Equals(bootExecutable, ExpectedExecutable, StringComparison.OrdinalIgnoreCase))
                return Invalid($"Unsupported PlayStation 2 build ({bootExecutable}).");

            IsoDirectoryRecord? executable = FindFile(entries, ExpectedExecutable);
            if (executable is null)
                return Invalid("SCUS_971.98 was not found in the ISO root.");

            // ExtentSector is widened to long before the multiply, so the product is computed in
            // 64-bit arithmetic; a sector beyond 2,097,151 would otherwise wrap a 32-bit offset
            // (2,097,152 * 2048 = 2^32).
            long executableOffset = (long)executable.Value.ExtentSector * SectorSize;
            // An ELF file starts with 0x7F followed by the ASCII letters E, L, F.
            byte[] elfMagic = new byte[4];
            if (!await ReadExactlyAtAsync(stream, executableOffset, elfMagic, cancellationToken) ||
                elfMagic[0] != 0x7F || elfMagic[1] != (byte)'E' || elfMagic[2] != (byte)'L' || elfMagic[3] != (byte)'F')
                return Invalid("SCUS_971.98 is not a valid ELF executable.");

            return new Sly1IsoDetectionResult(
                IsValid: true,
                Message: "Sly 1 NTSC detected.",
                Serial: ExpectedSerial,
                ExecutableOffset: executableOffset,
                ExecutableLength: executable.Value.DataLength);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller as an exception instead of becoming an invalid
            // result.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these three exception types become a result; others, such as an
            // OverflowException from the checked length cast, propagate to the caller.
            return Invalid("The ISO could not be opened or read.");
        }
    }

    /// <summary>
    /// A null serial and zero offset and length accompany every failure.
    /// </summary>
    private static Sly1IsoDetectionResult Invalid(string message)
        => new(false, message, null, 0, 0);

    /// <summary>
    /// The cast to a nullable makes FirstOrDefault return null when nothing matches, rather than a
    /// default record with an empty name.
    /// </summary>
    private static IsoDirectoryRecord? FindFile(
        IReadOnlyList<IsoDirectoryRecord> entries,
        string expectedName)
        => entries
            .Where(entry =>
                !entry.IsDirectory &&
                string.Equals(entry.Name, expectedName, StringComparison.OrdinalIgnoreCase))
            .Select(entry => (IsoDirectoryRecord?)entry)
            .FirstOrDefault();

    /// <summary>
    /// ISO9660 records never cross a sector boundary, so a zero length byte means the rest of the
    /// current sector is padding.
    /// </summary>
    private static List<IsoDirectoryRecord> ReadDirectory(byte[] directoryData)
    {
        List<IsoDirectoryRecord> entries = [];
        int offset = 0;
        while (offset < directoryData.Length)
        {
            byte recordLength = directoryData[offset];
            if (recordLength == 0)
            {
                // Jumps to the start of the next sector: an offset of 2100 becomes (1 + 1) * 2048
                // = 4096.
                offset = (offset / SectorSize + 1) * SectorSize;
                continue;
            }

            // A record running past the buffer ends the scan, and entries already gathered are
            // kept.
            if (offset + recordLength > directoryData.Length)
                break;

            IsoDirectoryRecord? entry = ReadDirectoryRecord(directoryData, offset);
            // A record that fails validation is skipped, but the offset still advances by its
            // stated length.
            if (entry is not null && entry.Value.Name is not "." and not "..")
                entries.Add(entry.Value);

            offset += recordLength;
        }

        return entries;
    }

    private static IsoDirectoryRecord? ReadDirectoryRecord(byte[] data, int offset)
    {
        // 34 is the smallest record: a 33-byte fixed header plus a one-byte identifier.
        if (offset < 0 || offset + 34 > data.Length)
            return null;

        byte recordLength = data[offset];
        byte identifierLength = data[offset + 32];
        if (recordLength < 34 ||
            offset + recordLength > data.Length ||
            offset + 33 + identifierLength > data.Length)
            return null;

        // Both-endian ISO fields store the little-endian copy first, at offsets 2 and 10.
        uint extentSector = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 2, 4));
        // Lengths above int.MaxValue throw OverflowException here.
        int dataLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 10, 4)));
        byte flags = data[offset + 25];

        string name;
        // Single-byte identifiers 0 and 1 denote the current and parent directory.
        if (identifierLength == 1 && data[offset + 33] == 0)
            name = ".";
        else if (identifierLength == 1 && data[offset + 33] == 1)
            name = "..";
        else
            name = NormalizeIsoName(Encoding.ASCII.GetString(data, offset + 33, identifierLength));

        // Flag bit 0x02 marks a directory.
        return new IsoDirectoryRecord(extentSector, dataLength, (flags & 0x02) != 0, name);
    }

    /// <summary>
    /// Example: " DIR/SLY.ELF;1 " becomes "DIR\SLY.ELF;1", then "SLY.ELF;1", then "SLY.ELF".
    /// </summary>
    private static string NormalizeIsoName(string name)
    {
        string normalized = name.Trim().Replace('/', '\\');
        int separatorIndex = normalized.LastIndexOf('\\');
        if (separatorIndex >= 0)
            normalized = normalized[(separatorIndex + 1)..];

        int versionIndex = normalized.IndexOf(';');
        if (versionIndex >= 0)
            normalized = normalized[..versionIndex];

        return normalized.Trim();
    }

    private static async Task<bool> ReadExactlyAtAsync(
        FileStream stream,
        long offset,
        byte[] destination,
        CancellationToken cancellationToken)
    {
        // Comparing against Length minus offset avoids overflowing the addition; an out-of-range
        // request returns false before any seek.
        if (offset < 0 || offset > stream.Length || destination.Length > stream.Length - offset)
            return false;

        stream.Seek(offset, SeekOrigin.Begin);
        int totalRead = 0;
        while (totalRead < destination.Length)
        {
            // ReadAsync can return fewer bytes than requested, so reading repeats until the buffer
            // is full; zero means end of file.
            int bytesRead = await stream.ReadAsync(destination.AsMemory(totalRead), cancellationToken);
            if (bytesRead == 0)
                return false;

            totalRead += bytesRead;
        }

        return true;
    }

    /// <summary>
    /// Case-insensitive and per-line: "BOOT2 = cdrom0:\SCUS_971.98;1" captures "SCUS_971.98", with
    /// one or more backslashes and an optional ";digits" suffix allowed.
    /// </summary>
    [GeneratedRegex(@"(?im)^\s*BOOT2\s*=\s*cdrom0:\\+([^;\r\n]+)(?:;\d+)?\s*$")]
    private static partial Regex BootExecutableRegex();

    private readonly record struct IsoDirectoryRecord(
        uint ExtentSector,
        int DataLength,
        bool IsDirectory,
        string Name);
}
