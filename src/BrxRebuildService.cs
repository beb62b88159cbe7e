namespace File_Extractor_GUI.Services;

/// <summary>
/// Writes a decompressed level as its .brx file; the level's bytes are kept as they are.
/// </summary>
public static class BrxRebuildService
{
    public static Task RebuildAsync(byte[] data, string outputPath, CancellationToken cancellationToken)
        => File.WriteAllBytesAsync(outputPath, data, cancellationToken);
}
