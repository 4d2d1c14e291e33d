/*
 * A bindable row for a task list. Title, Completed and Priority raise PropertyChanged on every
 * set, even when the value is unchanged. The other properties raise no event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Taskly.Windows;

public sealed class TaskRow : INotifyPropertyChanged
{
    private string _title = "";
    private bool _completed;
    private string _priority = "C";

    public string Id { get; init; } = "";

    public string Title
    {
        get => _title;
        set { _title = value; OnChanged(); }
    }

    public bool Completed
    {
        get => _completed;
        set { _completed = value; OnChanged(); }
    }

    public string Priority
    {
        get => _priority;
        set { _priority = value; OnChanged(); }
    }

    /// <summary>
    /// Meta raises no change event, so a bound view shows a new value only when it rebinds.
    /// </summary>
    public string Meta { get; set; } = "";
    public string ParentTaskId { get; init; } = "";
    public Visibility FocusVisibility { get; init; } = Visibility.Collapsed;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the name of the calling property setter.
    /// </summary>
    private void OnChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
