// A stand-in for MaterialDesignThemes, written from the callers: an icon drawn from a plain
// geometry in a 24x24 box, filled with the inherited Foreground.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    ChevronDown
}

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(PackIconKind.ChevronDown, FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIcon()
    {
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private static readonly Geometry ChevronDown = Geometry.Parse("M6,9 L12,15 L18,9 L16.6,7.6 L12,12.2 L7.4,7.6 Z");

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        // Draws the chevron whatever Kind holds, unlike the library's PackIcon, which draws the
        // path of the chosen Kind.
        drawingContext.DrawGeometry(Foreground, null, ChevronDown);
        drawingContext.Pop();
    }
}
