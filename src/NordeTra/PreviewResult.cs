namespace NordeTra;

// Estimation affichée au centre de la roue : un message, ou les tailles avant/après.
public sealed record PreviewResult(string? Message, long Before, long After)
{
    public static PreviewResult Msg(string message) => new(message, 0, 0);
}
