/*
 * A row for the history list that the view binds to. Every property except Thumb is set once at
 * creation. Thumb raises PropertyChanged on each set, so a thumbnail assigned after the row is
 * displayed still appears. DetailText pads Detail with three spaces and is empty when Detail is
 * empty.
 */
using System.ComponentModel;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace NordeTra
{
    public sealed class HistoryItem : INotifyPropertyChanged
    {
        public string Kind { get; init; } = "info";
        public string Title { get; init; } = "";
        public string Subtitle { get; init; } = "";
        public string Path { get; init; }
        public string Tooltip { get; init; } = "";
        public string Detail { get; init; } = "";
        public string DetailText => Detail.Length > 0 ? "   " + Detail : "";
        public string Engine { get; init; } = "";
        public string ActionLabel { get; init; } = "";
        public bool IsFolder { get; init; }
        private ImageSource thumb;
        public ImageSource Thumb
        {
            get => thumb;
            set { thumb = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumb))); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
