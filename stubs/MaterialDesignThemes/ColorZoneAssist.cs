// A stand-in for MaterialDesignThemes, written from the callers: the flag is kept on the element;
// with no theme there is nothing to adapt.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public static class ColorZoneAssist
{
    public static readonly DependencyProperty IsDarkAdaptableProperty = DependencyProperty.RegisterAttached(
        "IsDarkAdaptable", typeof(bool), typeof(ColorZoneAssist), new PropertyMetadata(false));

    public static bool GetIsDarkAdaptable(DependencyObject element) => (bool)element.GetValue(IsDarkAdaptableProperty);

    public static void SetIsDarkAdaptable(DependencyObject element, bool value) => element.SetValue(IsDarkAdaptableProperty, value);
}
