using System.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Steps of one manual clipboard capture, in order.</summary>
internal enum ManualCaptureStage
{
    Started,
    ReadFormats,
    ReadContent,
    Encode,
    UiCommit,
}

/// <summary>
/// One log line per manual clipboard capture: the last stage reached, how it ended and how long it
/// took. Only the exception type is kept, never clipboard content or messages.
/// </summary>
internal sealed class ManualCaptureDiagnostics
{
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    private ManualCaptureStage _stage = ManualCaptureStage.Started;
    private string _outcome = "running";
    private string? _error;

    public ManualCaptureStage Stage => _stage;

    public void Advance(ManualCaptureStage stage)
    {
        if (stage > _stage) _stage = stage;
    }

    public void CompleteUnavailable() => Complete("unavailable");

    public void CompleteCanceled() => Complete("canceled");

    public void CompleteEmpty() => Complete("empty");

    public void CompleteSuccess() => Complete("success");

    public void CompleteException(Exception ex)
    {
        _error = ex.GetType().Name;
        Complete("exception");
    }

    private void Complete(string outcome)
    {
        // The first outcome wins; later calls keep it.
        if (_outcome != "running") return;
        _outcome = outcome;
        _elapsed.Stop();
    }

    public string Format()
        => $"clipboard capture outcome={_outcome} stage={_stage} ms={_elapsed.ElapsedMilliseconds}"
           + (_error is null ? string.Empty : " error=" + _error);
}
