using System.Windows;
using System.Windows.Controls;

namespace NordeTra;

/// <summary>
/// Apparence commune des fenêtres : couleurs du thème (suivent ses changements), police Inter, titre.
/// </summary>
public static class Ui
{
    public static void Prepare(Window w)
    {
        w.SetResourceReference(Control.BackgroundProperty, "WindowBrush");
        w.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        w.FontFamily = Fonts.Inter;
        if (string.IsNullOrEmpty(w.Title)) w.Title = "Clémentine";
    }

    // Carte sans cadre (progression) : fond carte, liseré, au premier plan sans voler le focus.
    public static void PrepareBare(Window w)
    {
        Prepare(w);
        w.WindowStyle = WindowStyle.None;
        w.ResizeMode = ResizeMode.NoResize;
        w.ShowActivated = false;
        w.Topmost = true;
        w.SetResourceReference(Control.BackgroundProperty, "CardBrush");
        w.SetResourceReference(Control.BorderBrushProperty, "StrokeBrush");
        w.BorderThickness = new Thickness(1);
    }
}
