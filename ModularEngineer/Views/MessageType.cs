/*
 * The kinds of message a dialog can present, from informational to question.
 */
using ModularEngineer.Controls;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace ModularEngineer.Views
{
    public enum MessageType
    {
        Info, Success, Warning, Error, Question
    }
}
