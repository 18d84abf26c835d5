using System.ComponentModel;

namespace Welvarex.Desktop.Controls;

/// <summary>
/// Shared INotifyPropertyChanged base for Desktop viewmodels.
/// A property setter just calls Raise(nameof(Name)).
/// </summary>
public abstract class NotifyBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The name must match the property exactly for bound views to refresh.
    /// </summary>
    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
