using File_Extractor_GUI.Models;
using File_Extractor_GUI.Services;

namespace File_Extractor_GUI;

/// <summary>
/// Console start: checks the disc image, then extracts its levels and media into the output folder.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: File_Extractor_GUI <image.iso> <output folder>");
            return 2;
        }

        using var cancellation = new CancellationTokenSource();
        // Ctrl+C cancels the services' token instead of ending the process in the middle of a write.
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += onCancel;
        try
        {
            var result = await Sly1IsoDetector.DetectAsync(args[0], cancellation.Token);
            Console.WriteLine(result.Message);
            if (!result.IsValid)
                return 1;

            var progress = new ConsoleProgress();
            await new Sly1ExtractionService().ExtractLevelsAsync(
                args[0], args[1], result.ExecutableOffset, progress, cancellation.Token);
            await new Sly1MediaExtractionService().ExtractAsync(
                args[0], args[1], result.ExecutableOffset, progress, cancellation.Token);
            return 0;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or OperationCanceledException)
        {
            // A bad image or Ctrl+C ends the run with its message; EndOfStreamException is an
            // IOException.
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
        }
    }

    /// <summary>
    /// Prints each report on the reporting thread, so the lines keep the order they were reported
    /// in; Progress&lt;T&gt; would post them to the thread pool.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<Sly1ExtractionProgress>
    {
        public void Report(Sly1ExtractionProgress value)
            => Console.WriteLine($"[{value.Done}/{value.Total}] {value.Item}");
    }
}
