using System.Buffers.Binary;

namespace File_Extractor_GUI.Services;

/// <summary>
/// Decodes the disc's PS-ADPCM VAG clips and splits PSS cutscenes into their video and audio
/// streams; all audio comes out as 16-bit PCM WAV.
/// </summary>
public static class Sly1AudioCodec
{
    private const int VagHeaderSize = 48;
    private const int AdpcmFrameSize = 16;
    private const uint PssAdpcmCodec = 0x10;
    private const uint PssPcmCodec = 0x01;

    // Prediction filter coefficients, picked by the high nibble of each frame's first byte.
    private static readonly int[] Filter0 = [0, 60, 115, 98, 122];
    private static readonly int[] Filter1 = [0, 0, -52, -55, -60];

    /// <summary>
    /// Decodes a clip that starts with a 48-byte "VAGp" header (big-endian payload size at 12,
    /// big-endian sample rate at 16) into a mono WAV.
    /// </summary>
    public static byte[] DecodeVag(byte[] clip)
    {
        if (clip.Length < VagHeaderSize || !clip.AsSpan(0, 4).SequenceEqual("VAGp"u8))
            throw new InvalidDataException("The clip has no VAG header.");

        // A descriptor may name fewer bytes than the header's payload size, so only what the clip
        // holds is decoded.
        var payloadSize = Math.Min(BinaryPrimitives.ReadUInt32BigEndian(clip.AsSpan(12, 4)), (uint)(clip.Length - VagHeaderSize));
        var sampleRate = (int)BinaryPrimitives.ReadUInt32BigEndian(clip.AsSpan(16, 4));
        var samples = new List<short>();
        int history1 = 0, history2 = 0;
        DecodeAdpcm(clip.AsSpan(VagHeaderSize, (int)payloadSize), samples, ref history1, ref history2);
        return Wav(samples, sampleRate, 1);
    }

    /// <summary>
    /// Splits an MPEG-2 program stream into its video elementary stream (0xE0 payloads) and its
    /// audio (private stream 1 payloads) decoded to WAV; without an "SShd" header Audio is empty.
    /// </summary>
    public static (byte[] Video, byte[] Audio) DemuxPss(byte[] pss)
    {
        using var video = new MemoryStream();
        using var audio = new MemoryStream();
        var position = 0;
        // Packets follow one another from a 00 00 01 start code each; anything else, or the
        // 00 00 01 B9 end code, ends the stream.
        while (position + 4 <= pss.Length && pss[position] == 0 && pss[position + 1] == 0 &&
               pss[position + 2] == 1 && pss[position + 3] != 0xB9)
        {
            var streamId = pss[position + 3];
            if (streamId == 0xBA)
            {
                // A pack header is 14 bytes plus the stuffing count in the low 3 bits of byte 13.
                if (position + 14 > pss.Length)
                    break;
                position += 14 + (pss[position + 13] & 7);
                continue;
            }

            if (position + 6 > pss.Length)
                break;
            var end = position + 6 + BinaryPrimitives.ReadUInt16BigEndian(pss.AsSpan(position + 4, 2));
            if (end > pss.Length)
                break;

            if (streamId is 0xE0 or 0xBD && end >= position + 9)
            {
                // The payload follows two flag bytes, the header data length and that header data;
                // a private stream 1 payload also begins with its substream id, which is not audio.
                var payloadStart = position + 9 + pss[position + 8] + (streamId == 0xBD ? 1 : 0);
                if (payloadStart < end)
                    (streamId == 0xE0 ? video : audio).Write(pss, payloadStart, end - payloadStart);
            }

            position = end;
        }

        return (video.ToArray(), DecodePssAudio(audio.ToArray()));
    }

    /// <summary>
    /// Decodes the joined audio payloads: an "SShd" header (little-endian codec at 8, rate at 12,
    /// channels at 16, interleave at 20), then "SSbd", the body size and the body in blocks of
    /// interleave bytes for each channel in turn.
    /// </summary>
    private static byte[] DecodePssAudio(byte[] stream)
    {
        var header = stream.AsSpan().IndexOf("SShd"u8);
        if (header < 0)
            return [];

        var body = header + 24 <= stream.Length ? stream.AsSpan(header + 24).IndexOf("SSbd"u8) : -1;
        if (body < 0 || header + 24 + body + 8 > stream.Length)
            throw new InvalidDataException("The cutscene audio has no SSbd body.");
        body += header + 24;

        var codec = BinaryPrimitives.ReadUInt32LittleEndian(stream.AsSpan(header + 8, 4));
        var sampleRate = BinaryPrimitives.ReadInt32LittleEndian(stream.AsSpan(header + 12, 4));
        var channels = BinaryPrimitives.ReadInt32LittleEndian(stream.AsSpan(header + 16, 4));
        var interleave = BinaryPrimitives.ReadInt32LittleEndian(stream.AsSpan(header + 20, 4));
        if (codec is not (PssAdpcmCodec or PssPcmCodec) || channels <= 0 || interleave <= 0)
            throw new InvalidDataException("The cutscene audio header is not supported.");

        var bodyEnd = body + 8 + Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(stream.AsSpan(body + 4, 4)), (uint)(stream.Length - body - 8));
        var channelSamples = Enumerable.Range(0, channels).Select(_ => new List<short>()).ToArray();
        var history1 = new int[channels];
        var history2 = new int[channels];
        // Each round holds one block per channel; only whole rounds are decoded so every channel
        // ends with the same number of samples.
        for (long round = body + 8; round + (long)interleave * channels <= bodyEnd; round += (long)interleave * channels)
        {
            for (var channel = 0; channel < channels; channel++)
            {
                var block = stream.AsSpan((int)round + channel * interleave, interleave);
                if (codec == PssAdpcmCodec)
                {
                    DecodeAdpcm(block, channelSamples[channel], ref history1[channel], ref history2[channel]);
                    continue;
                }

                for (var index = 0; index + 2 <= block.Length; index += 2)
                    channelSamples[channel].Add(BinaryPrimitives.ReadInt16LittleEndian(block[index..]));
            }
        }

        var samples = new List<short>(channelSamples[0].Count * channels);
        for (var index = 0; index < channelSamples[0].Count; index++)
        {
            foreach (var channel in channelSamples)
                samples.Add(channel[index]);
        }

        return Wav(samples, sampleRate, channels);
    }

    /// <summary>
    /// Decodes whole 16-byte PS-ADPCM frames: byte 0 holds the predictor (high nibble) and shift
    /// (low nibble), byte 1 flags, and bytes 2 to 15 hold 28 four-bit samples, low nibble first.
    /// </summary>
    private static void DecodeAdpcm(ReadOnlySpan<byte> data, List<short> samples, ref int history1, ref int history2)
    {
        for (var frame = 0; frame + AdpcmFrameSize <= data.Length; frame += AdpcmFrameSize)
        {
            var predictor = data[frame] >> 4;
            var shift = data[frame] & 0x0F;
            for (var index = 0; index < 28; index++)
            {
                var packed = data[frame + 2 + index / 2];
                var nibble = index % 2 == 0 ? packed & 0x0F : packed >> 4;
                // Shifting the nibble into the top of a short sign-extends it before the scale.
                var sample = ((short)(nibble << 12) >> shift) +
                             ((history1 * Filter0[predictor] + history2 * Filter1[predictor] + 32) >> 6);
                sample = Math.Clamp(sample, short.MinValue, short.MaxValue);
                samples.Add((short)sample);
                history2 = history1;
                history1 = sample;
            }
        }
    }

    private static byte[] Wav(List<short> samples, int sampleRate, int channels)
    {
        using var stream = new MemoryStream(44 + samples.Count * 2);
        using var writer = new BinaryWriter(stream);
        // A 44-byte RIFF header: a 16-byte PCM fmt chunk, then the data chunk.
        writer.Write("RIFF"u8);
        writer.Write(36 + samples.Count * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)channels);
        writer.Write(sampleRate);
        writer.Write(sampleRate * channels * 2);
        writer.Write((short)(channels * 2));
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Count * 2);
        foreach (var sample in samples)
            writer.Write(sample);
        writer.Flush();
        return stream.ToArray();
    }
}
