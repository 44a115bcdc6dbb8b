/*
 * Window for editing one text, seeded by the caller and read back through Text after OK.
 */
using System.Windows;

namespace SoundBoard.App.Views;

public partial class OverlayTextDialog : Window
{
    public OverlayTextDialog(string text)
    {
        InitializeComponent();
        TextEditor.Text = text;
        // Focusing waits for Loaded, and the caret goes after the last character.
        Loaded += (_, _) =>
        {
            TextEditor.Focus();
            TextEditor.CaretIndex = TextEditor.Text.Length;
        };
    }

    public string Text => TextEditor.Text;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
