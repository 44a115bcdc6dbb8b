/*
 * Base for view models, giving them property-change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoundBoard.App.ViewModels;

public abstract class BaseViewModel : ObservableObject
{
}
