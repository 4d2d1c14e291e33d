/*
 * A modal dialog for creating or editing a task. The constructor fills the inputs from optional
 * arguments, and the public properties are read back by the caller once the dialog closes. Passing
 * `completed` puts the dialog in edit mode. The due date comes from a custom popup calendar driven
 * by two fields: `_selectedDueDate` is the chosen date, and `_calendarMonth` is the first day of
 * the month being shown. Every handler that changes either field redraws the grid, and those that
 * change the date also refresh the label. Save closes with true only when the title is not blank,
 * and Delete also closes with true but sets `DeleteRequested`.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;

namespace Taskly.Windows;

public partial class TaskEditWindow : Window
{
  private DateTime? _selectedDueDate;
  private DateTime _calendarMonth;

  public string TaskTitle => TitleBox.Text.Trim();
  public string Description => DescriptionBox.Text;
  /// <summary>
  /// Falls back to "C" when nothing is selected or the selected item's Tag is not a string.
  /// </summary>
  public string Priority => ((PriorityBox.SelectedItem as ComboBoxItem)?.Tag as string) ?? "C";
  public string Category => CategoryBox.Text.Trim();
  /// <summary>
  /// Trimmed, empty pieces dropped, and duplicates removed ignoring case, keeping the first
  /// spelling: "Work, work ,home" gives ["Work", "home"].
  /// </summary>
  public IReadOnlyList<string> Tags => SplitDistinct(TagsBox.Text, ',');
  public IReadOnlyList<string> Subtasks => SplitLines(SubtasksBox.Text);
  public DateTime? DueDate => _selectedDueDate?.Date;
  public bool Completed => CompletedBox.IsChecked == true;
  public bool DeleteRequested { get; private set; }
  public bool TimeBlocksAvailable => TimeBlockPanel.Visibility == Visibility.Visible;
  /// <summary>
  /// The "No time block" entry has a null Tag, so choosing it yields null here.
  /// </summary>
  public string? TimeBlockId => (TimeBlockBox.SelectedItem as ComboBoxItem)?.Tag as string;

  public TaskEditWindow(
    string? title = null,
    string? description = null,
    string? priority = null,
    DateTime? dueDate = null,
    string? category = null,
    IEnumerable<string>? tags = null,
    IEnumerable<string>? subtasks = null,
    bool? completed = null,
    IReadOnlyList<(string Id, string Name)>? timeBlocks = null,
    string? timeBlockId = null)
  {
    InitializeComponent();
    // A null or whitespace-only title counts as a new task.
    DialogTitle.Text = string.IsNullOrWhiteSpace(title) ? "New task" : "Edit task";
    TitleBox.Text = title ?? "";
    DescriptionBox.Text = description ?? "";
    _selectedDueDate = dueDate?.Date;
    // Kept on day 1 so month arithmetic always lands on month starts.
    _calendarMonth = new DateTime((_selectedDueDate ?? DateTime.Today).Year, (_selectedDueDate ?? DateTime.Today).Month, 1);
    CategoryBox.Text = category ?? "";
    TagsBox.Text = tags == null ? "" : string.Join(", ", tags);
    SubtasksBox.Text = subtasks == null ? "" : string.Join(Environment.NewLine, subtasks);
    // Only a supplied completed state reveals the checkbox and the delete button.
    if (completed.HasValue)
    {
      CompletedBox.IsChecked = completed.Value;
      CompletedBox.Visibility = Visibility.Visible;
      DeleteButton.Visibility = Visibility.Visible;
    }
    if (priority != null)
    {
      foreach (var item in PriorityBox.Items.OfType<ComboBoxItem>())
      {
        // Matched against item tags ignoring case; if no tag matches, the box keeps its existing
        // selection.
        if (string.Equals(item.Tag?.ToString(), priority, StringComparison.OrdinalIgnoreCase))
        {
          PriorityBox.SelectedItem = item;
          break;
        }
      }
    }
    // The picker is filled and shown only when at least one block is supplied.
    if (timeBlocks is { Count: > 0 })
    {
      var timeBlockStyle = (Style)FindResource("PriorityComboBoxItem");
      TimeBlockBox.Items.Add(new ComboBoxItem { Content = "No time block", Tag = null, Style = timeBlockStyle });
      foreach (var (id, name) in timeBlocks)
        TimeBlockBox.Items.Add(new ComboBoxItem { Content = name, Tag = id, Style = timeBlockStyle });
      // A null or unknown id falls back to the first item, "No time block".
      TimeBlockBox.SelectedItem = TimeBlockBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag as string == timeBlockId) ?? TimeBlockBox.Items[0];
      TimeBlockPanel.Visibility = Visibility.Visible;
    }
    UpdateDueDateDisplay();
    RenderCalendar();
  }

  private static IReadOnlyList<string> SplitDistinct(string value, char separator) =>
    value.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Where(item => item.Length > 0)
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToArray();

  /// <summary>
  /// Stripping '\r' first handles CRLF text, including the Environment.NewLine join above; blank
  /// lines go, but duplicates are kept, unlike tags.
  /// </summary>
  private static IReadOnlyList<string> SplitLines(string value) =>
    value.Replace("\r", "")
      .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Where(item => item.Length > 0)
      .ToArray();

  private void UpdateDueDateDisplay()
  {
    DueDateText.Text = _selectedDueDate is null
      ? "No due date"
      : _selectedDueDate.Value.ToString("d", CultureInfo.CurrentCulture);
    DueDateText.Foreground = _selectedDueDate is null
      ? (System.Windows.Media.Brush)FindResource("MutedBrush")
      : (System.Windows.Media.Brush)FindResource("TextBrush");
  }

  private void RenderCalendar()
  {
    CalendarMonthText.Text = _calendarMonth.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
    CalendarDaysGrid.Children.Clear();
    var first = new DateTime(_calendarMonth.Year, _calendarMonth.Month, 1);
    // Backs up to the Monday on or before the 1st: Sunday (0) gives (0+6)%7 = 6 days back, Monday
    // (1) gives 0.
    var gridStart = first.AddDays(-(((int)first.DayOfWeek + 6) % 7));
    var selected = _selectedDueDate?.Date;
    var today = DateTime.Today;
    // Six rows of seven, always drawn in full whatever the month's length.
    for (var index = 0; index < 42; index++)
    {
      var date = gridStart.AddDays(index);
      var button = new WpfButton
      {
        Content = date.Day.ToString(CultureInfo.CurrentCulture),
        Tag = date,
        Style = (Style)FindResource("CalendarDayButton"),
        Opacity = date.Month == _calendarMonth.Month ? 1 : 0.42
      };
      if (date.Date == today)
        button.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
      // Applied after the today border so the selection wins, and it restores full opacity even
      // for a neighbouring-month day.
      if (selected == date.Date)
      {
        button.Background = (System.Windows.Media.Brush)FindResource("HeaderBrush");
        button.BorderBrush = (System.Windows.Media.Brush)FindResource("HeaderBrush");
        button.Foreground = System.Windows.Media.Brushes.White;
        button.FontWeight = System.Windows.FontWeights.Bold;
        button.Opacity = 1;
      }
      // Buttons are rebuilt on every render; the old ones were removed by the Clear above.
      button.Click += CalendarDay_Click;
      CalendarDaysGrid.Children.Add(button);
    }
  }

  private void DueDateButton_Click(object sender, RoutedEventArgs e)
  {
    // Reopening always returns the view to the selected date's month, or today's.
    _calendarMonth = new DateTime((_selectedDueDate ?? DateTime.Today).Year, (_selectedDueDate ?? DateTime.Today).Month, 1);
    RenderCalendar();
    // Toggles, so a second click closes the popup.
    DueDatePopup.IsOpen = !DueDatePopup.IsOpen;
  }

  private void PreviousMonth_Click(object sender, RoutedEventArgs e) { _calendarMonth = _calendarMonth.AddMonths(-1); RenderCalendar(); }
  private void NextMonth_Click(object sender, RoutedEventArgs e) { _calendarMonth = _calendarMonth.AddMonths(1); RenderCalendar(); }

  private void CalendarDay_Click(object sender, RoutedEventArgs e)
  {
    // Each day button carries its date in Tag.
    if ((sender as WpfButton)?.Tag is not DateTime date) return;
    _selectedDueDate = date.Date;
    // Picking a dimmed neighbouring-month day moves the view to that month.
    _calendarMonth = new DateTime(date.Year, date.Month, 1);
    UpdateDueDateDisplay();
    RenderCalendar();
    DueDatePopup.IsOpen = false;
  }

  private void Today_Click(object sender, RoutedEventArgs e)
  {
    _selectedDueDate = DateTime.Today;
    _calendarMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    UpdateDueDateDisplay();
    RenderCalendar();
    DueDatePopup.IsOpen = false;
  }

  private void ClearDate_Click(object sender, RoutedEventArgs e)
  {
    // The displayed month is left where it was.
    _selectedDueDate = null;
    UpdateDueDateDisplay();
    RenderCalendar();
    DueDatePopup.IsOpen = false;
  }

  private void Save_Click(object sender, RoutedEventArgs e)
  {
    // TaskTitle is trimmed, so a whitespace-only title is rejected and the dialog stays open.
    if (string.IsNullOrWhiteSpace(TaskTitle))
    {
      MessageBox.Show(this, "Enter a task title.", "Taskly", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    // Setting DialogResult closes a dialog opened with ShowDialog and returns true to the caller.
    DialogResult = true;
  }

  private void Delete_Click(object sender, RoutedEventArgs e)
  {
    if (MessageBox.Show(this, "Delete this task? It will be moved out of the active task list and synced to your other devices.",
      "Delete task", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
    // Paired with a true DialogResult, so the caller must check DeleteRequested to tell a delete
    // from a save.
    DeleteRequested = true;
    DialogResult = true;
  }

  private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
