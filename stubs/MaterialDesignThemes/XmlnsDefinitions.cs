// A stand-in for MaterialDesignThemes, written from the callers: the XAML namespace they map.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
