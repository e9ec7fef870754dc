namespace NordeTra;

/// <summary>Outcome of executing a run.</summary>
internal sealed record ExecResult(PreviewResult Summary, List<string> Outputs, int Ok, int Errors);
