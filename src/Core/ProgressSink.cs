namespace NordeTra;

/// <summary>Selectable value exposed by a wheel picker.</summary>
/// <param name="Key">Invariant key of the value.</param>
/// <param name="Label">Text shown in the list.</param>
public sealed record WheelItem(string Key, string Label);

/// <summary>
/// Callbacks a run uses to drive the progress bar.
/// </summary>
public sealed class ProgressSink
{
    /// <summary>
    /// A job started. Carries its title and the name of its first file.
    /// </summary>
    public Action<string, string>? Begin;

    /// <summary>About to process file <i>index</i> of <i>count</i> (1-based).</summary>
    public Action<string, int, int>? File;

    /// <summary>Fraction in [0, 1] within the current file's band.</summary>
    public Action<double>? Fraction;

    /// <summary>Whether the global cancellation control is active during this file.</summary>
    public Action<bool>? Cancellable;
}
