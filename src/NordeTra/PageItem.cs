/*
 * Holds one page's entry for data binding: identity fields fixed at creation, plus a Slot and a
 * Thumb whose setters raise PropertyChanged so bound views refresh.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace NordeTra;

public sealed class PageItem : INotifyPropertyChanged
{
    public int Page { get; init; }
    public string File { get; init; } = "";
    public string Label { get; init; } = "";
    public string FileName { get; init; } = "";

    int slot;
    public int Slot
    {
        get => slot;
        set
        {
            // Equal values return early, so no redundant notifications fire.
            if (slot == value) return;
            slot = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Slot)));
            // SlotLabel is computed from slot, so it is raised too; slot 7 reads "Page 07".
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SlotLabel)));
        }
    }

    public string SlotLabel => $"Page {slot:00}";

    BitmapSource? thumb;
    public BitmapSource? Thumb
    {
        get => thumb;
        set
        {
            thumb = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumb)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
