using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace NordeTra;

// Renders a vector path scaled onto a fixed reference box. BoxWidth/BoxHeight say what the geometry was
// authored against; the view fills its own allotted space. A bare <Path Data="..."/> draws at the
// geometry's absolute size, so page icons visually disagreed on scale.
public sealed class IconView : FrameworkElement
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(IconView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BoxWidthProperty =
        DependencyProperty.Register(nameof(BoxWidth), typeof(double), typeof(IconView),
            new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BoxHeightProperty =
        DependencyProperty.Register(nameof(BoxHeight), typeof(double), typeof(IconView),
            new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsRender));
    // Own the name so it can never drift from TextElement.Foreground: CurrentColor icons must follow the
    // exact same inherited paint as the TextBlocks they replace.
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(IconView),
            new FrameworkPropertyMetadata(System.Windows.Media.Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public Geometry Data { get => (Geometry)GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public double BoxWidth { get => (double)GetValue(BoxWidthProperty); set => SetValue(BoxWidthProperty, value); }
    public double BoxHeight { get => (double)GetValue(BoxHeightProperty); set => SetValue(BoxHeightProperty, value); }
    // Icons are display-only, so they never take part in hit-testing.
    public System.Windows.Media.Brush Foreground { get => (System.Windows.Media.Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public IconView() => IsHitTestVisible = false;
    // The box is the icon's own size; honoring explicit Width/Height keeps a host-chosen slot intact
    // while a Uniform fit below preserves the artwork's aspect.
    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize) =>
        new(double.IsNaN(Width) ? BoxWidth : Width, double.IsNaN(Height) ? BoxHeight : Height);

    protected override void OnRender(DrawingContext dc)
    {
        // Zero box sizes would divide by zero below, and a zero actual size means the view has not
        // been laid out yet.
        if (Data == null || BoxWidth <= 0 || BoxHeight <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
        // Uniform fit: a 16x16 box in a 24x32 slot gives scale 1.5, so it draws at 24x24, with dx
        // = 0 and dy = (32 - 24) / 2 = 4.
        var scale = Math.Min(ActualWidth / BoxWidth, ActualHeight / BoxHeight);
        var dx = (ActualWidth - BoxWidth * scale) / 2;
        var dy = (ActualHeight - BoxHeight * scale) / 2;
        // The translate is pushed first, so the centring offsets stay in slot pixels and are not
        // scaled.
        dc.PushTransform(new TranslateTransform(dx, dy));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // The geometry is filled with the inherited Foreground and has no pen, so no stroke is
        // drawn.
        dc.DrawGeometry(Foreground, null, Data);
        // Each Pop matches one of the two pushes above.
        dc.Pop();
        dc.Pop();
    }
}
