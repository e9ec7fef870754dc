/*
 * Shows a modal message window with a title, body text, a confirm button and an optional second
 * button. The constructor fills in the texts and collapses the second button when its label is
 * null. Show centres the window over the owner if that owner is visible, and otherwise on the
 * screen, then blocks in ShowDialog. Info passes no second label, so only one button appears; Ask
 * supplies default labels for any missing ones.
 */
using System.Windows;

namespace NordeTra;

/// <summary>Fenêtre de message stylée (remplace le MessageBox système).</summary>
public partial class MessageDialog
{
    private MessageDialog(string title, string message, string yes, string? no)
    {
        InitializeComponent();
        Ui.Prepare(this);
        TitleText.Text = title;
        BodyText.Text = message;
        YesButton.Content = yes;
        if (no is null) NoButton.Visibility = Visibility.Collapsed;
        if (no is not null) NoButton.Content = no;
    }

    private void Yes_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void No_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private static bool Show(Window? owner, string title, string message, string yes, string? no)
    {
        var d = new MessageDialog(title, message, yes, no);
        if (owner is not null && owner.IsVisible)
        {
            d.Owner = owner;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Only the first button sets DialogResult to true; closing the window any other way gives
        // false or null, and both return false.
        return d.ShowDialog() == true;
    }

    /// <summary>Message d'information (un seul bouton).</summary>
    public static void Info(Window? owner, string title, string message)
        => Show(owner, title, message, Lx.T("btn_ok"), null);

    /// <summary>Question à deux choix. Retourne true si le premier bouton est choisi.</summary>
    public static bool Ask(Window? owner, string title, string message,
        string? yes = null, string? no = null)
        => Show(owner, title, message, yes ?? Lx.T("btn_continue"), no ?? Lx.T("btn_cancel"));
}
