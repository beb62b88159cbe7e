namespace File_Extractor_GUI.Models;

/// <summary>
/// One progress report: the item being worked on, items done of the total, and bytes processed of
/// the total bytes.
/// </summary>
public sealed record Sly1ExtractionProgress(
    string Item,
    int Done,
    int Total,
    long ProcessedBytes,
    long TotalBytes);
