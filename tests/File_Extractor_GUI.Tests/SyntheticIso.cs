using System.Buffers.Binary;
using System.Text;
using File_Extractor_GUI.Models;

namespace File_Extractor_GUI.Tests;

/// <summary>
/// Writes a synthetic disc image in its own temporary folder: an ISO9660 volume whose root holds
/// SYSTEM.CNF and the ELF executable, the executable's tables, and data at chosen sectors. Writing
/// seeks to each sector, so the far sectors the media service reads stay sparse on disk.
/// </summary>
internal sealed class SyntheticIso : IDisposable
{
    public const uint LevelTableVa = 0x247AF0;
    public const uint BankTableVa = 0x244F40;
    private const int SectorSize = 2048;
    // The last fixed music track ends just below this offset.
    private const long MusicEnd = 0x6AE00000;

    public string Folder { get; } = Directory.CreateTempSubdirectory("sly1-").FullName;
    public byte[] Executable { get; } = new byte[0x170000];
    public string Boot { get; set; } = @"BOOT2 = cdrom0:\SCUS_971.98;1";
    public string SystemConfigName { get; set; } = "SYSTEM.CNF";
    public uint ExecutableSector { get; set; } = 24;
    private readonly Dictionary<long, byte[]> sectors = [];
    private uint nextSector = 0x1000;
    private uint nextString = 0x260000;

    public SyntheticIso() => new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F' }.CopyTo(Executable, 0);

    public void Dispose() => Directory.Delete(Folder, true);

    public void PutWord(uint va, uint value)
        => BinaryPrimitives.WriteUInt32LittleEndian(Executable.AsSpan(checked((int)(va - 0x100000 + 0x1000))), value);

    /// <summary>Puts a NUL-terminated string into the executable and returns its address.</summary>
    public uint PutString(string text)
    {
        var va = nextString;
        Encoding.ASCII.GetBytes(text).CopyTo(Executable, va - 0x100000 + 0x1000);
        nextString += (uint)text.Length + 1;
        return va;
    }

    /// <summary>Places data at the next free sector, or at the given one, and returns the sector.</summary>
    public uint AddData(byte[] data, uint? sector = null)
    {
        var at = sector ?? nextSector;
        sectors[at] = data;
        if (sector is null)
            nextSector += (uint)(data.Length / SectorSize + 1);
        return at;
    }

    /// <summary>A masked descriptor: sector = word 0 ^ word 20, size = word 4 ^ word 28, identity = word 8 ^ word 24.</summary>
    public void PutDescriptor(uint va, uint sector, uint size, uint identity = 0)
    {
        PutWord(va, sector ^ 0x13572468);
        PutWord(va + 20, 0x13572468);
        PutWord(va + 4, size ^ 0x0BADF00D);
        PutWord(va + 28, 0x0BADF00D);
        PutWord(va + 8, identity ^ 0x5A5A5A5A);
        PutWord(va + 24, 0x5A5A5A5A);
    }

    /// <summary>
    /// Fills the 46-row level table. Row 0 has id 3, row 1 a name pointer below the executable and
    /// id 0x201, row 2 a name with unsafe characters; the others are "Map&lt;i&gt;" with id
    /// 0x100 + i. Each level is four literals and a back-reference that repeats them.
    /// </summary>
    public void AddLevels()
    {
        for (uint index = 0; index < 46; index++)
        {
            var row = LevelTableVa + index * 44;
            var compressed = new byte[] { 0x0F, (byte)'L', (byte)index, 0xAA, 0x55, 0x00, 0x20 };
            PutWord(row, AddData(compressed) ^ 0x2468ACE0);
            PutWord(row + 20, 0x2468ACE0);
            PutWord(row + 4, (uint)compressed.Length ^ 0x0F0F0F0F);
            PutWord(row + 28, 0x0F0F0F0F);
            PutWord(row + 32, index switch { 0 => 3, 1 => 0x201, _ => 0x100 + index });
            PutWord(row + 36, index switch { 1 => 0x50, 2 => PutString("Bad:Name?"), _ => PutString($"Map{index}") });
        }
    }

    public static byte[] LevelBytes(int index) => [(byte)'L', (byte)index, 0xAA, 0x55, (byte)'L', (byte)index, 0xAA, 0x55];

    /// <summary>
    /// Fills the media tables: 7 banks, commentary rows 0 (speaker "Sly") and 4 (no speaker),
    /// cutscene slot 0, 6 ambient clips and the prompt, placed past 4 GB.
    /// </summary>
    public void AddMedia()
    {
        for (uint index = 0; index < 7; index++)
            PutDescriptor(BankTableVa + index * 32, AddData(BankBytes(index)), (uint)BankBytes(index).Length, 100 + index);

        var clip = Vag(22050, 0x0C, 0x21);
        PutWord(0x248748, 0x101);
        PutWord(0x248748 + 4, BitConverter.SingleToUInt32Bits(1.5f));
        PutDescriptor(0x248748 + 8, 0x1100, (uint)clip.Length, 0x12);
        PutWord(0x248748 + 40, PutString("Sly"));
        PutDescriptor(0x248748 + 4 * 44 + 8, 0x1200, (uint)clip.Length, 0x34);
        AddData(clip, 0x1100);
        AddData(clip, 0x1200);

        var audio = Chunk("SShd", 24, 0x10, 48000, 1, 16).Concat(Chunk("SSbd", 16)).Concat(Frame(0x0C, 0x21)).ToArray();
        var pss = Pss(Pes(0xE0, [9, 8, 7]), Pes(0xBD, [0, .. audio]));
        PutDescriptor(0x248490, AddData(pss), (uint)pss.Length);

        for (uint index = 0; index < 6; index++)
            PutDescriptor(0x2482D8 + index * 32, AddData(clip), (uint)clip.Length);
        var prompt = Vag(11025, 0x0C, 0x07);
        PutDescriptor(0x26A118, AddData(prompt, 0x200010), (uint)prompt.Length);
    }

    public static byte[] BankBytes(uint index) => Encoding.ASCII.GetBytes($"bank {index} bytes");

    /// <summary>A VAG clip of one frame: "VAGp", big-endian payload size at 12 and rate at 16.</summary>
    public static byte[] Vag(int sampleRate, byte predictorAndShift, params byte[] nibbles)
    {
        var clip = new byte[48];
        "VAGp"u8.CopyTo(clip);
        BinaryPrimitives.WriteInt32BigEndian(clip.AsSpan(12), 16);
        BinaryPrimitives.WriteInt32BigEndian(clip.AsSpan(16), sampleRate);
        return [.. clip, .. Frame(predictorAndShift, nibbles)];
    }

    public static byte[] Frame(byte predictorAndShift, params byte[] nibbles)
    {
        var frame = new byte[16];
        frame[0] = predictorAndShift;
        nibbles.CopyTo(frame, 2);
        return frame;
    }

    /// <summary>A chunk tag followed by little-endian words.</summary>
    public static byte[] Chunk(string tag, params int[] words)
        => [.. Encoding.ASCII.GetBytes(tag), .. words.SelectMany(BitConverter.GetBytes)];

    /// <summary>A PES packet with two flag bytes and one byte of header data before the payload.</summary>
    public static byte[] Pes(byte streamId, byte[] payload)
        => [0, 0, 1, streamId, (byte)((payload.Length + 4) >> 8), (byte)(payload.Length + 4), 0x81, 0x80, 1, 0xFF, .. payload];

    /// <summary>A pack header with two stuffing bytes, the packets, then the end code.</summary>
    public static byte[] Pss(params byte[][] packets)
        => [0, 0, 1, 0xBA, 0x44, 0, 4, 0, 4, 1, 1, 0x89, 0xC3, 0xFA, 0xFF, 0xFF, .. packets.SelectMany(p => p), 0, 0, 1, 0xB9];

    public static short[] Samples(byte[] wav)
        => Enumerable.Range(0, (wav.Length - 44) / 2).Select(i => BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + i * 2))).ToArray();

    public string Write(string name = "image.iso")
    {
        var path = Path.Combine(Folder, name);
        using var file = new FileStream(path, FileMode.Create);
        var volume = new byte[SectorSize];
        volume[0] = 1;
        "CD001"u8.CopyTo(volume.AsSpan(1));
        volume[6] = 1;
        DirectoryRecord(volume, 156, 18, SectorSize, true, "\0");
        var config = Encoding.ASCII.GetBytes(Boot + "\n");
        var root = new byte[SectorSize];
        var next = DirectoryRecord(root, 0, 19, config.Length, false, SystemConfigName + ";1");
        DirectoryRecord(root, next, ExecutableSector, Executable.Length, false, "SCUS_971.98;1");
        foreach (var (sector, data) in sectors.Append(new(16, volume)).Append(new(18, root))
                     .Append(new(19, config)).Append(new(ExecutableSector, Executable)))
        {
            file.Seek(sector * SectorSize, SeekOrigin.Begin);
            file.Write(data);
        }

        file.SetLength(Math.Max(file.Length, MusicEnd));
        return path;
    }

    private static int DirectoryRecord(byte[] buffer, int offset, uint sector, int length, bool directory, string name)
    {
        var size = (33 + name.Length + 1) & ~1;
        buffer[offset] = (byte)size;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 2), sector);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset + 10), length);
        buffer[offset + 25] = (byte)(directory ? 2 : 0);
        buffer[offset + 32] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(buffer, offset + 33);
        return offset + size;
    }
}

/// <summary>Keeps every progress report, in the order reported.</summary>
internal sealed class Reports : List<Sly1ExtractionProgress>, IProgress<Sly1ExtractionProgress>
{
    public void Report(Sly1ExtractionProgress value) => Add(value);
}
