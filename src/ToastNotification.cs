/*
 * Shows transient notifications on the UI thread in two forms: kinds "engine", "warn" and "error"
 * open a topmost, centred AlertWindow, while every other kind opens a borderless CardWindow
 * stacked in the bottom-right corner of the work area. Show keeps each open window in one of two
 * static lists. It caps them at five alerts and three cards by closing the oldest, and removes a
 * window from its list when it closes. PlaceCards restacks the cards whenever one is added or
 * closed. Both window types get colours through BrushOr and buttons through Pill, PillStyle, Icon
 * and Badge, so a missing resource degrades to fallback brushes or text glyphs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace NordeTra;

// Notification flottante (coin bas-droit) + alerte centrée pour les avertissements et erreurs.
internal static class ToastNotification
{
    /// <summary>
    /// Fixed alert width; the constructor sets both Width and MaxWidth to it, so long text wraps
    /// instead of widening the window.
    /// </summary>
    private const double AlertMaxWidth = 600;
    /// <summary>
    /// Open alert windows in opening order. Index 0 is the oldest and is closed first when the cap
    /// is hit, and AlertWindow.Center uses a window's position here for its cascade offset.
    /// </summary>
    private static readonly List<Window> Alerts = new();
    /// <summary>
    /// Open cards in opening order; PlaceCards puts the last entry lowest on screen and stacks
    /// earlier ones above it.
    /// </summary>
    private static readonly List<Window> Cards = new();

    /// <summary>
    /// Entry point for every notification, callable from any thread. The kind selects the window
    /// type, and action runs only when the action button is clicked, after which the window closes
    /// even if action throws.
    /// </summary>
    public static void Show(string title, string detail, string kind, string? actionText, Action? action)
    {
        // With no running WPF application there is nowhere to show a window, so the call is
        // dropped silently.
        var app = Application.Current;
        if (app is null)
        {
            return;
        }
        // Windows must be created on the application dispatcher thread. Calls from elsewhere
        // re-post themselves with the same arguments and return at once without waiting.
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(new Action(() => Show(title, detail, kind, actionText, action)));
            return;
        }

        if (kind is "engine" or "warn" or "error")
        {
            // Picks the warning palette and download icon for "engine" alerts, or when an action
            // is attached whose text equals Lx.T("hist_ffmpeg_dl"). Any other alert, including a
            // plain "warn", gets the error palette and bug icon.
            var warning = kind == "engine"
                || (action is not null && actionText == Lx.T("hist_ffmpeg_dl"));
            // Closing the oldest alert fires its Closed handler, which removes it from Alerts.
            // That removal is what lets this loop end, leaving at most four before the new one is
            // added.
            while (Alerts.Count >= 5)
            {
                Alerts[0].Close();
            }
            var alert = new AlertWindow(title, detail, warning, actionText, action);
            // Added before Show so that Center, which runs on Loaded, finds this window's index.
            Alerts.Add(alert);
            alert.Closed += (_, _) => Alerts.Remove(alert);
            alert.Show();
            return;
        }

        // Same cap scheme for cards, at most three open; each evicted card also triggers a restack
        // through its Closed handler.
        while (Cards.Count >= 3)
        {
            Cards[0].Close();
        }
        var card = new CardWindow(title, detail, kind, actionText, action);
        Cards.Add(card);
        // Whether a card times out, is dismissed or is evicted above, the list is trimmed and the
        // remaining cards slide down to close the gap.
        card.Closed += (_, _) =>
        {
            Cards.Remove(card);
            PlaceCards();
        };
        card.Show();
        // Positioning follows Show so the new card exists as a window and its content can be
        // measured.
        PlaceCards();
    }

    /// <summary>
    /// Stacks cards upward from 20 px above the bottom of the work area, newest lowest, with a 10
    /// px gap and 20 px from the right edge. Example: work area bottom 1040, cards of height 150
    /// and then 120 (newest); the newest gets Top 1020 − 120 = 900, and the older one gets Top 890
    /// − 150 = 740. Top is clamped to 12 px below the work area top, so many tall cards overlap
    /// rather than leave the screen.
    /// </summary>
    private static void PlaceCards()
    {
        var work = SystemParameters.WorkArea;
        var bottom = work.Bottom - 20;
        for (var i = Cards.Count - 1; i >= 0; i--)
        {
            var card = Cards[i];
            // Forces a layout pass so ActualHeight and ActualWidth are current for a card that was
            // just shown.
            card.UpdateLayout();
            bottom -= card.ActualHeight;
            card.Left = work.Right - card.ActualWidth - 20;
            card.Top = Math.Max(work.Top + 12, bottom);
            bottom -= 10;
        }
    }

    /// <summary>
    /// Returns the theme brush for key, or fallback if the lookup throws for any reason, so
    /// notifications still render with default colours.
    /// </summary>
    private static Brush BrushOr(string key, Brush fallback)
    {
        try
        {
            return Theme.Brush(key);
        }
        catch
        {
            return fallback;
        }
    }

    // Resolve an Icon.* path (kept as Geometry resources) from any window's
    // dictionary — notifications can fire before the main window is open.
    private static Geometry? Icon(string key)
    {
        var app = Application.Current;
        if (app.TryFindResource(key) is Geometry geometry)
        {
            return geometry;
        }
        // Falls back to each open window's own resources, since the Geometry may live in a window
        // dictionary rather than the application's. The first match wins, and null means no icon.
        foreach (Window w in app.Windows)
        {
            if (w.TryFindResource(key) is Geometry g)
            {
                return g;
            }
        }
        return null;
    }

    // Build a style mirroring the app's PillButton
    // whenever that style isn't reachable from the notification window.
    private static Style PillStyle()
    {
        if (Application.Current.TryFindResource("PillButton") is Style shared)
        {
            return shared;
        }
        foreach (Window w in Application.Current.Windows)
        {
            if (w.TryFindResource("PillButton") is Style s)
            {
                return s;
            }
        }
        // Fallback template: a rounded Border named Bd whose background and padding follow the
        // button's. Its content is centred and coloured by the button's Foreground.
        var template = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border), "Bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bd.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        bd.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetBinding(Control.ForegroundProperty, new Binding("Foreground") { RelativeSource = RelativeSource.TemplatedParent });
        bd.AppendChild(presenter);
        template.VisualTree = bd;
        // Hover feedback dims only the Bd border to 0.88 opacity, targeted by its template name.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88, "Bd"));
        template.Triggers.Add(hover);

        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, Fonts.Inter));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
        // Default pill padding. Pill shrinks it to 16/8 for compact buttons by setting Padding
        // locally, which overrides this style setter.
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(24, 12, 24, 12)));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    /// <summary>
    /// Builds a rounded button with an optional 16 px leading icon tinted like the text, and
    /// attaches the click handler. The 8 px left margin spaces it from the previous button in a
    /// horizontal row.
    /// </summary>
    private static Button Pill(string text, Geometry? icon, Brush background, Brush foreground, RoutedEventHandler click, bool compact = false)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (icon is not null)
        {
            content.Children.Add(new IconView
            {
                Data = icon,
                BoxWidth = 16,
                BoxHeight = 16,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = foreground,
                Margin = new Thickness(0, 0, 8, 0)
            });
        }
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });

        var button = new Button
        {
            Content = content,
            Style = PillStyle(),
            Background = background,
            Foreground = foreground,
            Margin = new Thickness(8, 0, 0, 0)
        };
        if (compact)
        {
            button.Padding = new Thickness(16, 8, 16, 8);
        }
        button.Click += click;
        return button;
    }

    // Circle badge: an alert circle (base) with a contrasting mark on top
    // (error ✕ / warning !) or a check/checkmark duo for the success card.
    private static FrameworkElement Badge(string baseKey, string markKey, string glyph, Brush baseBrush, Brush markBrush, double size)
    {
        var circle = Icon(baseKey);
        var mark = Icon(markKey);
        // The layered version needs only the base circle; without the mark geometry the badge is a
        // plain circle. Both paths are drawn from a 12×12 box scaled to size.
        if (circle is not null)
        {
            var badge = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            badge.Children.Add(new IconView { Data = circle, BoxWidth = 12, BoxHeight = 12, Width = size, Height = size, Foreground = baseBrush });
            if (mark is not null)
            {
                badge.Children.Add(new IconView { Data = mark, BoxWidth = 12, BoxHeight = 12, Width = size, Height = size, Foreground = markBrush });
            }
            return badge;
        }
        // Without the circle geometry, a round Border with a bold text glyph stands in. For size
        // 28 the glyph is 16.8 px and the corner radius 14 makes the border a circle.
        var border = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = baseBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        border.Child = new TextBlock
        {
            Text = glyph,
            Foreground = markBrush,
            FontFamily = new FontFamily("Segoe UI Symbol"),
            FontWeight = FontWeights.Bold,
            FontSize = size * 0.6,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        return border;
    }

    /// <summary>
    /// Centred, topmost alert that does not take focus when shown. Escape or either button closes
    /// it, and it has no auto-dismiss.
    /// </summary>
    private sealed class AlertWindow : Window
    {
        public AlertWindow(string title, string detail, bool warning, string? actionText, Action? action)
        {
            Ui.Prepare(this);
            Title = "Clémentine";
            Width = AlertMaxWidth;
            MaxWidth = AlertMaxWidth;
            MinWidth = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Topmost = true;
            // Focus stays in the current window, so the Escape handler only sees keys once the
            // user activates the alert.
            ShowActivated = false;
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                }
            };

            // Each of the four colours comes from a Warn* or Err* theme key, with a neutral
            // fallback.
            var rowBg = BrushOr(warning ? "WarnRowBg" : "ErrRowBg", Brushes.LightGray);
            var rowText = BrushOr(warning ? "WarnRowText" : "ErrRowText", Brushes.Black);
            var btnBg = BrushOr(warning ? "WarnBtnBg" : "ErrBtnBg", Brushes.Gray);
            var btnText = BrushOr(warning ? "WarnBtnText" : "ErrBtnText", Brushes.White);

            // Badge + titre côte à côte, en grille pour ne jamais chevaucher.
            var header = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Badge colours are swapped relative to the panel: the circle uses the text brush and
            // the mark uses the panel background, so the mark reads as a cut-out.
            var badge = Badge(
                warning ? "Icon.CircleWarning" : "Icon.CircleError",
                warning ? "Icon.CircleWarningMark" : "Icon.CircleErrorMark",
                warning ? "!" : "✕", rowText, rowBg, 28);
            badge.VerticalAlignment = VerticalAlignment.Top;
            badge.Margin = new Thickness(0, 1, 10, 0);
            header.Children.Add(badge);
            var titleText = new TextBlock
            {
                Text = title,
                FontFamily = Fonts.InterMedium,
                FontSize = 20,
                Foreground = rowText,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = title
            };
            Grid.SetColumn(titleText, 1);
            header.Children.Add(titleText);

            var content = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            content.Children.Add(header);
            if (!string.IsNullOrWhiteSpace(detail))
            {
                var detailText = new TextBlock
                {
                    Text = detail,
                    FontFamily = Fonts.Inter,
                    FontSize = 14,
                    Foreground = rowText,
                    Opacity = 0.9,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Left,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    ToolTip = detail
                };
                // Long details scroll inside a 150 px box, which keeps the content-sized alert at
                // a bounded height.
                content.Children.Add(new ScrollViewer
                {
                    Content = detailText,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    MaxHeight = 150,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }

            // Bouton d'action : l'icône Télécharger pour les avertissements,
            // l'icône Bug pour les erreurs ; puis le bouton Fermer.
            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 24, 0, 0)
            };
            if (action is not null && !string.IsNullOrWhiteSpace(actionText))
            {
                var iconKey = warning ? "Icon.Download" : "Icon.Bug";
                buttons.Children.Add(Pill(actionText, Icon(iconKey), btnBg, btnText, (_, _) =>
                {
                    // Close sits in finally so the alert goes away even when the action throws;
                    // the exception still propagates out of the click handler.
                    try { action(); } finally { Close(); }
                }));
            }
            buttons.Children.Add(Pill(Lx.T("btn_close"), null, btnBg, btnText, (_, _) => Close()));
            content.Children.Add(buttons);

            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = rowBg,
                Padding = new Thickness(16),
                Child = content
            };

            // The outer 24 px padding leaves a band of window background around the coloured
            // panel.
            Content = new Border
            {
                Padding = new Thickness(24),
                Child = border
            };

            // Centring waits for Loaded because ActualWidth and ActualHeight are only known after
            // layout.
            Loaded += (_, _) => Center();
        }

        /// <summary>
        /// Centres the alert in the work area and cascades it by 28 px per position in Alerts so
        /// stacked alerts don't hide each other. Example: the third open alert (index 2) on a
        /// 1920×1040 work area, 600 wide and 300 high, gets Left 660 + 56 = 716 and Top 370 + 56 =
        /// 426. The index falls back to 0 if the window is not listed, and both coordinates are
        /// clamped to the work area's top-left.
        /// </summary>
        private void Center()
        {
            var work = SystemParameters.WorkArea;
            var index = Math.Max(0, Alerts.IndexOf(this));
            var offset = 28 * (index % 5);
            Left = Math.Max(work.Left, work.Left + ((work.Width - ActualWidth) / 2) + offset);
            Top = Math.Max(work.Top, work.Top + ((work.Height - ActualHeight) / 2) + offset);
        }
    }

    /// <summary>
    /// Borderless, transparent, topmost card that closes itself after six seconds unless the
    /// pointer is over it.
    /// </summary>
    private sealed class CardWindow : Window
    {
        /// <summary>
        /// Auto-dismiss countdown: started on Loaded, paused while hovered and stopped on close.
        /// </summary>
        private readonly DispatcherTimer timer;

        public CardWindow(string title, string detail, string kind, string? actionText, Action? action)
        {
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            Width = 420;
            MaxWidth = 420;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            // Transparency without window chrome lets the rounded border and its drop shadow show
            // over the desktop. The border's 12 px margin gives the shadow room inside the window.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            UseLayoutRounding = true;

            var fg = BrushOr("Text", Brushes.Black);
            var muted = BrushOr("Muted", Brushes.Gray);
            var accent = BrushOr("Accent", Brushes.Orange);
            var accentText = BrushOr("AccentText", Brushes.White);

            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Only the "ok" kind gets the check badge; other card kinds show the title alone.
            if (kind == "ok")
            {
                var check = Badge("Icon.CircleCheck", "Icon.CircleCheckMark", "✓", accent, Brushes.White, 20);
                check.Margin = new Thickness(0, 0, 8, 0);
                header.Children.Add(check);
            }
            // MaxWidth makes long titles wrap. A horizontal StackPanel would otherwise measure the
            // text at full width.
            header.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = Fonts.InterMedium,
                FontSize = 15,
                Foreground = fg,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                MaxWidth = 340,
                VerticalAlignment = VerticalAlignment.Center
            });

            var content = new StackPanel();
            content.Children.Add(header);
            if (!string.IsNullOrWhiteSpace(detail))
            {
                content.Children.Add(new TextBlock
                {
                    Text = detail,
                    FontFamily = Fonts.Inter,
                    FontSize = 12,
                    Foreground = muted,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Left,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            if (action is not null && !string.IsNullOrWhiteSpace(actionText))
            {
                // Compact pills (16/8 padding) suit the smaller card. The action button closes the
                // card even if the action throws.
                buttons.Children.Add(Pill(actionText, null, accent, accentText, (_, _) =>
                {
                    try { action(); } finally { Close(); }
                }, true));
            }
            buttons.Children.Add(Pill(Lx.T("btn_close"), null, BrushOr("NavHover", Brushes.LightGray), fg, (_, _) => Close(), true));
            content.Children.Add(buttons);

            var border = new Border
            {
                Margin = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                Background = BrushOr("Card", Brushes.White),
                BorderBrush = BrushOr("Stroke", Brushes.LightGray),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16),
                Child = content,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 3,
                    Direction = 270,
                    Opacity = 0.25,
                    Color = Colors.Black
                }
            };

            Content = border;

            // Hovering pauses the countdown. Leaving starts a fresh six-second interval rather
            // than resuming the old one.
            MouseEnter += (_, _) => timer.Stop();
            MouseLeave += (_, _) => timer.Start();
            // The timer is stopped before closing, so one tick is the last.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Close();
            };
            Loaded += (_, _) => timer.Start();
            // Stops the timer whenever the card closes, whether by either button or by eviction in
            // Show.
            Closed += (_, _) => timer.Stop();
        }
    }
}
