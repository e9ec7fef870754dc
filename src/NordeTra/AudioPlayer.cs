/*
 * Wraps a WPF MediaPlayer for preview playback: Open turns the path into an absolute file URI, and
 * the player's opened and failed events are passed on as Opened and as Failed with the error
 * message.
 */
using System.Windows.Media;

namespace NordeTra;

// Lecture audio de l’aperçu (fenêtre Modifier) sur le MediaPlayer de WPF. Position en secondes.
internal sealed class AudioPlayer : IDisposable
{
    readonly MediaPlayer player = new();

    public event Action? Opened;
    public event Action<string>? Failed;

    public AudioPlayer()
    {
        player.MediaOpened += (_, _) => Opened?.Invoke();
        player.MediaFailed += (_, e) => Failed?.Invoke(e.ErrorException?.Message ?? "");
    }

    public void Open(string path) => player.Open(new Uri(Path.GetFullPath(path)));
    public void Play() => player.Play();
    public void Pause() => player.Pause();

    public double Position
    {
        get => player.Position.TotalSeconds;
        // A negative seek is clamped to zero.
        set => player.Position = TimeSpan.FromSeconds(Math.Max(0, value));
    }

    public void Dispose() => player.Close();
}
