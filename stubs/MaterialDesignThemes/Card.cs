// A stand-in for MaterialDesignThemes, written from the callers: a card is a plain border.
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class Card : Border
{
}
