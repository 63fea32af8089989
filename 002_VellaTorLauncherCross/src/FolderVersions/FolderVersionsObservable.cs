using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>Change notification for the folder-versions rows and choices.</summary>
public abstract class FolderVersionsObservable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Stores the value and notifies; false (and no notification) when it did not change.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(propertyName);
        return true;
    }
}
