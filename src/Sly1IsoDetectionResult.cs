/*
 * Holds the outcome of checking an ISO and locating its executable.
 */
namespace File_Extractor_GUI.Services;

public sealed record Sly1IsoDetectionResult(
    bool IsValid,
    string Message,
    string? Serial = null,
    long ExecutableOffset = 0,
    long ExecutableLength = 0);
