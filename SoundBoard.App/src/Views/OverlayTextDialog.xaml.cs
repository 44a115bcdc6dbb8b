/*
 * Modal text editor seeded with the given text. Text reads the box live, and on load the caret
 * goes to the end so that typing appends.
 */
using System.Windows;

namespace SoundBoard.App.Views;

public partial class OverlayTextDialog : Window
{
    public string Text => TextEditor.Text;

    public OverlayTextDialog(string text)
    {
        InitializeComponent();
        TextEditor.Text = text;
        Loaded += (_, _) =>
        {
            TextEditor.Focus();
            TextEditor.CaretIndex = TextEditor.Text.Length;
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
