/*
 * Builds a warning dialog that asks whether to replace a local copy of a shared playlist. All text
 * comes from DesktopText, and a provenance check picks which origin note is added under the
 * question.
 */
namespace SoundBoard.App.Views;

public static class SharedCopyAdoptionDialog
{
    public static AppDialog Create(SoundBoard.App.Services.SharedCopyAdoption adoption)
    {
        return new AppDialog(
            SoundBoard.App.Services.DesktopText.Format("Sharing_AdoptCopy", adoption.PlaylistName, adoption.OwnerEmail) + "\n\n" +
            SoundBoard.App.Services.DesktopText.Get(adoption.ProvenanceMatches ? "Sharing_OriginMatches" : "Sharing_OriginUnknown"),
            SoundBoard.App.Services.DesktopText.Get("Sharing_AdoptTitle"),
            System.Windows.MessageBoxButton.YesNoCancel,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.Cancel,
            new AppDialogButton(SoundBoard.App.Services.DesktopText.Get("UI_Cancel_19766ed6"), System.Windows.MessageBoxResult.Cancel, false, false, true, true),
            new AppDialogButton(SoundBoard.App.Services.DesktopText.Get("Sharing_KeepCopies"), System.Windows.MessageBoxResult.No, false, false, false, false),
            new AppDialogButton(SoundBoard.App.Services.DesktopText.Get("Sharing_ReplaceCopy"), System.Windows.MessageBoxResult.Yes, true, false, false, false))
        { Width = 720, MessageMaxHeight = 360 };
    }
}
