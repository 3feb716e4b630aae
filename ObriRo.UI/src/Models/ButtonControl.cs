using System.Windows.Input;

namespace ObriRo.UI.Models;

/// <summary>
/// A button a view model hands to a generic screen: the command it runs and its label.
/// </summary>
internal class ButtonControl
{
    public ICommand Command { get; }

    public string Text { get; }

    public ButtonControl(ICommand command, string text)
    {
        Command = command;
        Text = text;
    }
}
