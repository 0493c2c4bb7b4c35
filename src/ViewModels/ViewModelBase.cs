using CommunityToolkit.Mvvm.ComponentModel;

namespace NfoViewer.ViewModels;

/// <summary>Base class for view models; change notifications come from <see cref="ObservableObject"/>.</summary>
public abstract class ViewModelBase : ObservableObject;
