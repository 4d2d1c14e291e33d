/*
 * Runs the Taskly desktop window. It keeps the whole synced dataset as one mutable JSON document
 * in _backup, lets the user edit tasks, subtasks, tags, categories, focus sessions and routines
 * inside it, and pairs the PC with a phone. Each edit handler changes _backup in place, calls
 * RefreshRows to rebuild the bound row collections, and then calls PushAsync, which encrypts the
 * document and uploads it against the stored revision. SyncFromServerAsync pulls and decrypts the
 * remote snapshot, and merges it with local edits when a push is still outstanding. Pairing is a
 * key exchange followed by a polling loop; its result is saved in LocalState, and an Unauthorized
 * reply from any server call resets that state and shows the unpaired view.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Taskly.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rows for the routine strip. RenderFocusAndRoutines clears and refills them from _backup's
    /// "routines" array on every refresh.
    /// </summary>
    readonly ObservableCollection<RoutineRow> _routines = new();
    /// <summary>
    /// Ticks once a second for the window's lifetime so the focus bar's clock advances.
    /// UpdateFocusTimer returns early when no session is active, so idle ticks change nothing.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _focusTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The whole decrypted dataset as one JSON object, edited in place by the handlers. It is null
    /// until the first sync and again after a revoked pairing; while it is null, Tasks and
    /// EnsureArray hand back empty arrays that are not attached to it.
    /// </summary>
    JsonObject? _backup;
    readonly TasklyApiClient _api = new();
    /// <summary>
    /// Persisted pairing state (device token, sync key, device id, revision). It is loaded once
    /// when the window is built and saved after the code changes it.
    /// </summary>
    readonly LocalState _local = LocalState.Load();
    /// <summary>
    /// Rows bound to TaskList. RefreshRows rebuilds them from scratch instead of updating single
    /// items.
    /// </summary>
    readonly ObservableCollection<TaskRow> _rows = new();
    readonly ObservableCollection<DeviceRow> _devices = new();
    /// <summary>
    /// Ephemeral P-256 key for the current pairing attempt. Its private half is needed later in
    /// PollPairingAsync to unseal the sync key, so it is replaced only when a new pairing starts.
    /// </summary>
    ECDiffieHellman? _pairKey;
    string? _pairId;
    /// <summary>
    /// Cancels the polling loop of the current pairing. Navigating home or to devices, starting a
    /// new pairing and resetting a revoked pairing all cancel it.
    /// </summary>
    CancellationTokenSource? _pairCts;
    /// <summary>
    /// One of "Open", "Completed", "Archived" or "All". RefreshRows compares it by exact string.
    /// </summary>
    string _filter = "Open";
    /// <summary>
    /// Set at the start of every push and cleared only after a successful upload. While it is true,
    /// a sync merges instead of replacing, and the sync ends by pushing again.
    /// </summary>
    bool _hasUnpushedChanges;

    public MainWindow()
    {
        InitializeComponent();
        // The collections are bound once here; later code only clears and refills them, so the
        // lists stay bound.
        TaskList.ItemsSource = _rows;
        DevicesList.ItemsSource = _devices;
        InitializeFocusAndRoutines();
        // Runs after the window is shown. A paired window shows the workspace and then syncs; an
        // unpaired one shows the empty workspace.
        Loaded += async (_, _) =>
        {
            if (IsPaired)
            {
                SetWorkspace(paired: true);
                await SyncFromServerAsync();
            }
            else
                SetWorkspace(paired: false);
            // The update check is not awaited, so it cannot delay the first sync. As an automatic
            // check it shows a dialog only when an update is available.
            _ = CheckForUpdatesAsync(manual: false);
        };
    }

    /// <summary>
    /// Both the device token and the sync key must be non-blank. Holding one without the other
    /// counts as unpaired.
    /// </summary>
    bool IsPaired => !string.IsNullOrWhiteSpace(_local.DeviceToken) && !string.IsNullOrWhiteSpace(_local.SyncKey);

    /// <summary>
    /// Decodes the base64 text again on every read and returns a new array. The null-forgiving
    /// operator relies on callers reading it only while IsPaired holds.
    /// </summary>
    byte[] SyncKey => Convert.FromBase64String(_local.SyncKey!);

    void InitializeFocusAndRoutines()
    {
        RoutinesList.ItemsSource = _routines;
        _focusTimer.Tick += (_, _) => UpdateFocusTimer();
        _focusTimer.Start();
    }

    /// <summary>
    /// Only a JSON true counts. A missing setting, false or the string "true" all turn the focus
    /// features off.
    /// </summary>
    bool FocusEnabled =>
        _backup?["featureSettings"]?["focusSessionsEnabled"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// Unlike ActiveFocusSession, this creates and attaches the "focusSessions" array when it is
    /// missing, so new sessions land in _backup.
    /// </summary>
    JsonArray FocusSessions => EnsureArray("focusSessions");

    /// <summary>
    /// Picks, among sessions whose state is not "FINISHED" (a missing state included), the one with
    /// the latest startedAt; a missing or non-numeric startedAt sorts as 0. It reads the array
    /// without creating it.
    /// </summary>
    JsonObject? ActiveFocusSession() =>
        (_backup?["focusSessions"] as JsonArray ?? [])
        .OfType<JsonObject>()
        .Where(session => session["state"]?.ToString() != "FINISHED")
        .OrderByDescending(session => Long(session, "startedAt") ?? 0)
        .FirstOrDefault();

    /// <summary>
    /// Adds the live stretch to the stored total. Example: accumulated 120, resumedAt 1,000,000 ms,
    /// now 1,065,500 ms gives 120 + 65,500 / 1000 = 185 seconds.
    /// </summary>
    static long ElapsedSeconds(JsonObject session, long now)
    {
        var accumulated = Long(session, "accumulatedSeconds") ?? 0;
        // Paused sessions, and any state other than "RUNNING", report only the stored total and do
        // not grow.
        if (session["state"]?.ToString() != "RUNNING") return accumulated;
        // Falls back to startedAt, then to now. Falling back to now makes the live part zero.
        var resumedAt = Long(session, "resumedAt") ?? Long(session, "startedAt") ?? now;
        // Integer division drops partial seconds. Math.Max keeps the result from going below the
        // stored total when resumedAt lies after now.
        return accumulated + Math.Max(0, (now - resumedAt) / 1000);
    }

    /// <summary>
    /// The ActiveFocusSession check allows only one unfinished session across all tasks. Done,
    /// archived and deleted tasks never offer a focus button.
    /// </summary>
    bool CanStartFocus(JsonObject task) =>
        FocusEnabled &&
        ActiveFocusSession() is null &&
        !IsDone(task) &&
        Long(task, "archivedAt") is null &&
        Long(task, "deletedAt") is null;

    void RenderFocusAndRoutines()
    {
        // When focus is turned off the bar stays hidden, even if an unfinished session exists in
        // the data.
        var active = FocusEnabled ? ActiveFocusSession() : null;
        FocusBar.Visibility = active is null ? Visibility.Collapsed : Visibility.Visible;
        if (active is not null)
        {
            // Shows "Task" when the session's task is not found, for example after it was removed
            // on another device.
            FocusTaskText.Text = FindTask(active["taskId"]?.ToString() ?? "")?["title"]?.ToString() ?? "Task";
            FocusPauseButton.Content = active["state"]?.ToString() == "PAUSED" ? "Resume" : "Pause";
            UpdateFocusTimer();
        }

        _routines.Clear();
        // Routines are listed unless "active" is explicitly false. A missing flag counts as
        // active.
        foreach (var routine in (_backup?["routines"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(routine => routine["active"]?.GetValueKind() != System.Text.Json.JsonValueKind.False))
        {
            var paused = routine["paused"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
            _routines.Add(new RoutineRow
            {
                Id = routine["id"]?.ToString() ?? "",
                Title = routine["title"]?.ToString() ?? "Routine",
                Meta = RecurrenceLabel(routine["recurrenceRule"]?.ToString()) + (paused ? " · Paused" : ""),
                PauseLabel = paused ? "Resume" : "Pause"
            });
        }
        // The strip collapses when no routine passed the filter.
        RoutinesBar.Visibility = _routines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    void UpdateFocusTimer()
    {
        // Runs every second from the timer and once from RenderFocusAndRoutines. It does nothing
        // when focus is off or no session is unfinished.
        var session = FocusEnabled ? ActiveFocusSession() : null;
        if (session is null) return;
        var elapsed = ElapsedSeconds(session, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var target = (Long(session, "targetMinutes") ?? 0) * 60;
        // Counts down only while a target exists and has not been reached. Example: target 25
        // minutes = 1500 s and elapsed 185 s show 1315 s as "21:55" remaining; at 1600 s elapsed
        // it counts up instead.
        var countingDown = target > 0 && elapsed < target;
        FocusTimerText.Text = FormatDuration(countingDown ? target - elapsed : elapsed);
        // A paused session shows "Paused" whichever way the clock counts. A passed target switches
        // the label to "Time is up · elapsed", and an open timer (target 0) shows "elapsed".
        FocusTimerLabel.Text = session["state"]?.ToString() == "PAUSED"
            ? "Paused"
            : countingDown ? "remaining" : target > 0 ? "Time is up · elapsed" : "elapsed";
    }

    /// <summary>
    /// Negative input is clamped to zero. Example: 3725 s gives "1:02:05" and 185 s gives "03:05".
    /// </summary>
    static string FormatDuration(long totalSeconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Any other rule, including null and "NONE", is shown as "Once".
    /// </summary>
    static string RecurrenceLabel(string? rule) => rule switch
    {
        "DAILY" => "Daily",
        "WEEKLY" => "Weekly",
        "MONTHLY" => "Monthly",
        _ => "Once"
    };

    /// <summary>
    /// The button's Tag carries the task id. The menu offers an open timer (0 minutes, no target,
    /// counts up) or a fixed target.
    /// </summary>
    void StartFocus_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string taskId }) return;
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        foreach (var (label, minutes) in new[] { ("Open timer", 0), ("15 minutes", 15), ("25 minutes", 25), ("45 minutes", 45) })
        {
            var item = new MenuItem { Header = label };
            // Each item's handler captures the minutes of its own loop pass, so every entry starts
            // its own duration.
            item.Click += async (_, _) => await StartFocusAsync(taskId, minutes);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    async Task StartFocusAsync(string taskId, int targetMinutes)
    {
        // Syncs first so that the checks below see sessions and settings changed on other devices.
        await SyncFromServerAsync();
        var task = FindTask(taskId);
        if (task is null) return;
        if (!FocusEnabled)
        {
            MessageBox.Show(this, "Focus sessions are turned off on your phone.", "Taskly", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var other = ActiveFocusSession();
        if (other is not null)
        {
            var titleText = FindTask(other["taskId"]?.ToString() ?? "")?["title"]?.ToString() ?? "another task";
            MessageBox.Show(this, $"A focus session is already running for “{titleText}”. Finish it first.", "Taskly", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Rechecks done, archived and deleted state after the sync, and returns without a message
        // if the task no longer qualifies.
        if (!CanStartFocus(task)) return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        FocusSessions.Add(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["taskId"] = taskId,
            ["startedAt"] = now,
            ["targetMinutes"] = Math.Clamp(targetMinutes, 0, 1440),
            ["resumedAt"] = now,
            ["accumulatedSeconds"] = 0,
            ["state"] = "RUNNING",
            ["endedAt"] = null,
            ["createdAt"] = now,
            ["updatedAt"] = now
        });
        RefreshRows();
        await PushAsync();
    }

    /// <summary>
    /// Toggles the active session. Pausing folds the live time into accumulatedSeconds and clears
    /// resumedAt; resuming stamps resumedAt so counting restarts from the stored total. Example:
    /// accumulated 100 s and resumed 40 s ago become accumulated 140 s when paused.
    /// </summary>
    async void FocusPause_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveFocusSession() is not { } session) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (session["state"]?.ToString() == "RUNNING")
        {
            session["accumulatedSeconds"] = ElapsedSeconds(session, now);
            session["resumedAt"] = null;
            session["state"] = "PAUSED";
        }
        else
        {
            session["resumedAt"] = now;
            session["state"] = "RUNNING";
        }
        session["updatedAt"] = now;
        RefreshRows();
        await PushAsync();
    }

    async void FocusFinish_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveFocusSession() is not { } session) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The floor of one second keeps a finished session from recording zero.
        var seconds = Math.Max(1, ElapsedSeconds(session, now));
        // Only sessions under 60 seconds ask the user; the || skips the dialog for longer ones.
        var saveEntry = seconds >= 60 || MessageBox.Show(this, "This session is under one minute. Save it as one focus minute?", "Short focus session", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        var taskId = session["taskId"]?.ToString() ?? "";
        if (saveEntry)
            EnsureArray("timeEntries").Add(new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["taskId"] = taskId,
                ["minutes"] = Math.Max(1, seconds / 60),
                ["comment"] = "Focus session",
                ["startedAt"] = Long(session, "startedAt") ?? now,
                ["source"] = "FOCUS",
                ["createdAt"] = now
            });
        // The session is marked finished whether or not an entry was saved, with its final total
        // stored.
        session["accumulatedSeconds"] = seconds;
        session["resumedAt"] = null;
        session["state"] = "FINISHED";
        session["endedAt"] = now;
        session["updatedAt"] = now;
        // Touching the task bumps its syncVersion so the finished session travels with a changed
        // task.
        if (FindTask(taskId) is { } task) Touch(task, now);
        RefreshRows();
        await PushAsync();
    }

    /// <summary>
    /// Creates a new top-level task from the routine's template fields, due now, then its subtasks
    /// and tags, and stamps lastOccurrenceAt on the routine.
    /// </summary>
    async void RoutineStart_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string routineId } || FindRoutine(routineId) is not { } routine) return;
        var nowMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var taskId = Guid.NewGuid().ToString();
        Tasks.Add(new JsonObject
        {
            ["id"] = taskId,
            ["title"] = routine["title"]?.ToString() ?? "Routine",
            ["description"] = routine["description"]?.ToString() ?? "",
            ["imageUri"] = routine["imageUri"]?.DeepClone(),
            ["priority"] = routine["priority"]?.ToString() ?? "C",
            ["status"] = "OPEN",
            ["categoryId"] = routine["categoryId"]?.DeepClone(),
            ["parentTaskId"] = null,
            ["subtaskPosition"] = 0,
            ["dueAt"] = nowMillis,
            ["recurrenceRule"] = routine["recurrenceRule"]?.ToString() ?? "NONE",
            ["estimateMinutes"] = routine["estimateMinutes"]?.DeepClone(),
            ["urgencyBoost"] = Long(routine, "urgencyBoost") ?? 0,
            ["routineId"] = routineId,
            ["routineOccurrence"] = 1,
            ["routineResetSubtasks"] = routine["resetSubtasks"]?.GetValueKind() != System.Text.Json.JsonValueKind.False,
            ["syncVersion"] = 1,
            ["sourceDeviceId"] = DeviceSource,
            ["createdAt"] = nowMillis,
            ["updatedAt"] = nowMillis,
            ["completedAt"] = null,
            ["archivedAt"] = null,
            ["deletedAt"] = null
        });
        // The routine keeps its subtask titles as a JSON-encoded string. Blank or malformed text
        // yields no subtasks.
        var subtasks = StringList(routine["subtasksJson"]?.ToString());
        for (var index = 0; index < subtasks.Count; index++)
        {
            Tasks.Add(new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["title"] = subtasks[index],
                ["description"] = "",
                ["priority"] = "NONE",
                ["status"] = "OPEN",
                ["categoryId"] = null,
                ["parentTaskId"] = taskId,
                ["subtaskPosition"] = index,
                ["routineId"] = routineId,
                ["routineOccurrence"] = 1,
                ["syncVersion"] = 1,
                ["sourceDeviceId"] = DeviceSource,
                ["createdAt"] = nowMillis + index + 1,
                ["updatedAt"] = nowMillis + index + 1,
                ["completedAt"] = null,
                ["archivedAt"] = null,
                ["deletedAt"] = null
            });
        }
        // Tags come from the same JSON-string form and are linked to the new parent task only.
        ApplyTags(taskId, StringList(routine["tagsJson"]?.ToString()));
        routine["lastOccurrenceAt"] = nowMillis;
        routine["updatedAt"] = nowMillis;
        RefreshRows();
        await PushAsync();
    }

    async void RoutinePause_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string routineId } || FindRoutine(routineId) is not { } routine) return;
        // A missing or false flag becomes true; a true flag becomes false.
        routine["paused"] = !(routine["paused"]?.GetValueKind() == System.Text.Json.JsonValueKind.True);
        routine["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        RefreshRows();
        await PushAsync();
    }

    JsonObject? FindRoutine(string id) => (_backup?["routines"] as JsonArray ?? [])
        .OfType<JsonObject>()
        .FirstOrDefault(routine => routine["id"]?.ToString() == id);

    /// <summary>
    /// Parses a JSON array of strings, trims each entry and drops blanks. Example: [" a ", "", "b"]
    /// gives ["a", "b"]. A non-array value or malformed JSON gives an empty list instead of
    /// throwing.
    /// </summary>
    static List<string> StringList(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return ((JsonNode.Parse(json) as JsonArray) ?? [])
                .Select(node => node?.ToString().Trim() ?? "")
                .Where(value => value.Length > 0)
                .ToList();
        }
        catch (System.Text.Json.JsonException) { return []; }
    }

    void HomeButton_Click(object sender, RoutedEventArgs e) => ShowHome();

    async void SyncButton_Click(object sender, RoutedEventArgs e) => await SyncFromServerAsync();

    async void NewPairing_Click(object sender, RoutedEventArgs e) => await StartPairingAsync();

    void CopyPairLink_Click(object sender, RoutedEventArgs e)
    {
        // Copies whatever link the pairing panel is showing; nothing happens before a pairing code
        // has been created.
        var link = PairUrlText.Text?.Trim();
        if (string.IsNullOrWhiteSpace(link)) return;
        Clipboard.SetText(link);
        PairStatusText.Text = "Pairing link copied.";
    }

    async void PairDevices_Click(object sender, RoutedEventArgs e) => await StartPairingAsync();

    async void DevicesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsPaired) return;
        await ShowDevicesPageAsync();
    }

    async Task ShowDevicesPageAsync()
    {
        // Leaving the pairing page stops its polling loop.
        _pairCts?.Cancel();
        PairPanel.Visibility = Visibility.Collapsed;
        WorkspacePanel.Visibility = Visibility.Collapsed;
        DevicesPanel.Visibility = Visibility.Visible;
        TasksButton.Style = (Style)FindResource("HeaderNavButton");
        DevicesButton.Style = (Style)FindResource("HeaderNavButtonActive");
        ConnectNavButton.Style = (Style)FindResource("HeaderNavButton");

        await LoadDevicesAsync();
    }

    /// <summary>
    /// Rebuilds the device list from the server. An Unauthorized reply means this PC's token is no
    /// longer accepted, so the pairing is reset; any other error is only shown.
    /// </summary>
    async Task LoadDevicesAsync()
    {
        try
        {
            var response = await _api.GetDevicesAsync(_local.DeviceToken!);
            // Uses the locally stored device id when the server does not name the current device.
            var currentId = response["currentDeviceId"]?.ToString() ?? _local.DeviceId;
            _devices.Clear();
            // A missing or non-array "devices" value leaves the list empty and shows the empty
            // state.
            if (response["devices"] is JsonArray devicesValue)
            foreach (JsonNode? node in devicesValue)
            {
                if (node is not JsonObject device) continue;
                var id = device["id"]?.ToString() ?? "";
                // Exact comparison here, while RevokeDevice_Click compares ignoring case.
                var current = id == currentId;
                _devices.Add(new DeviceRow
                {
                    Id = id,
                    Name = (device["name"]?.ToString() ?? "Taskly device") + (current ? " · This PC" : ""),
                    Meta = PlatformTitle(device["platform"]?.ToString()) + " · " + DeviceLastSeen(ParseDeviceLong(device["last_seen_at"])),
                    RevokeVisibility = current ? Visibility.Collapsed : Visibility.Visible
                });
            }
            DevicesEmptyState.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (TasklyApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ResetRevokedPairing();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Taskly devices", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    async void RefreshDevices_Click(object sender, RoutedEventArgs e) => await LoadDevicesAsync();

    /// <summary>
    /// Asks for confirmation, then revokes the device whose id is in the button's Tag.
    /// </summary>
    async void RevokeDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        var row = _devices.FirstOrDefault(device => device.Id == id);
        if (row is null) return;
        if (MessageBox.Show(this, $"Disconnect “{row.Name}” from Taskly sync?", "Disconnect device", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try
        {
            var response = await _api.RevokeDeviceAsync(_local.DeviceToken!, id);
            var currentId = response["currentDeviceId"]?.ToString() ?? _local.DeviceId;
            // If the revoked id turns out to be this PC, the local pairing is cleared at once
            // instead of reloading the list.
            if (string.Equals(id, currentId, StringComparison.OrdinalIgnoreCase))
            {
                ResetRevokedPairing();
                return;
            }
            await LoadDevicesAsync();
        }
        catch (TasklyApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ResetRevokedPairing();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Taskly devices", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Cancels polling, wipes the stored token and key, and drops the dataset, so IsPaired becomes
    /// false before the unpaired view is shown.
    /// </summary>
    private void ResetRevokedPairing()
    {
        _pairCts?.Cancel();
        _local.Clear();
        _backup = null;
        SetWorkspace(paired: false);
        HeaderStatus.Text = "Not paired";
    }

    /// <summary>
    /// Goes through ToString, so both a JSON number and a numeric string parse. Anything else gives
    /// 0, which DeviceLastSeen shows as "Never seen".
    /// </summary>
    static long ParseDeviceLong(JsonNode? node) => long.TryParse(node?.ToString(), out var value) ? value : 0;

    /// <summary>
    /// Upper-cases only the first character. Example: "windows" gives "Windows".
    /// </summary>
    static string PlatformTitle(string? value) => string.IsNullOrWhiteSpace(value) ? "Unknown" : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Under a minute shows "Active now", under an hour shows minutes, under a day shows hours, and
    /// older times show the local short date and time. Example: 90 minutes ago gives "1h ago". A
    /// future timestamp has a negative age and also shows "Active now".
    /// </summary>
    static string DeviceLastSeen(long value)
    {
        if (value <= 0) return "Never seen";
        var date = DateTimeOffset.FromUnixTimeMilliseconds(value);
        var age = DateTimeOffset.Now - date;
        if (age.TotalMinutes < 1) return "Active now";
        if (age.TotalHours < 1) return $"{Math.Max(1, (int)age.TotalMinutes)}m ago";
        if (age.TotalDays < 1) return $"{Math.Max(1, (int)age.TotalHours)}h ago";
        return date.LocalDateTime.ToString("g");
    }

    /// <summary>
    /// Each filter button sets _filter and the page title, marks its pill active and rebuilds the
    /// rows.
    /// </summary>
    void ShowOpen_Click(object sender, RoutedEventArgs e) { _filter = "Open"; PageTitle.Text = "Tasks"; SetActiveFilterTab(OpenFilterButton); RefreshRows(); }
    void ShowCompleted_Click(object sender, RoutedEventArgs e) { _filter = "Completed"; PageTitle.Text = "Completed"; SetActiveFilterTab(CompletedFilterButton); RefreshRows(); }
    void ShowArchived_Click(object sender, RoutedEventArgs e) { _filter = "Archived"; PageTitle.Text = "Archived"; SetActiveFilterTab(ArchivedFilterButton); RefreshRows(); }
    void ShowAll_Click(object sender, RoutedEventArgs e) { _filter = "All"; PageTitle.Text = "All tasks"; SetActiveFilterTab(AllFilterButton); RefreshRows(); }
    /// <summary>
    /// The IsLoaded guard skips rebuilds while the window is still being initialised.
    /// </summary>
    void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) RefreshRows(); }

    /// <summary>
    /// When unpaired, this starts pairing instead of opening the editor.
    /// </summary>
    async void NewTask_Click(object sender, RoutedEventArgs e)
    {
        if (!IsPaired)
        {
            await StartPairingAsync();
            return;
        }

        var editor = new TaskEditWindow(timeBlocks: ActiveTimeBlocks()) { Owner = this };
        if (editor.ShowDialog() != true) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var taskId = Guid.NewGuid().ToString();
        Tasks.Add(new JsonObject
        {
            ["id"] = taskId,
            ["title"] = editor.TaskTitle,
            ["description"] = editor.Description,
            ["priority"] = editor.Priority,
            ["status"] = "OPEN",
            ["categoryId"] = ApplyCategory(editor.Category, now),
            ["timeBlockId"] = editor.TimeBlocksAvailable ? editor.TimeBlockId : null,
            ["parentTaskId"] = null,
            ["subtaskPosition"] = 0,
            ["dueAt"] = DueTimestamp(editor.DueDate),
            ["completedAt"] = null,
            ["createdAt"] = now,
            ["updatedAt"] = now,
            ["syncVersion"] = 1,
            ["sourceDeviceId"] = DeviceSource,
            ["archivedAt"] = null,
            ["deletedAt"] = null
        });
        // The task is added before tags and subtasks. ApplySubtasks finds no children for the new
        // id, so every title becomes a new subtask.
        ApplyTags(taskId, editor.Tags);
        ApplySubtasks(taskId, editor.Subtasks, now);
        RefreshRows();
        await PushAsync();
    }

    async void TaskList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (TaskList.SelectedItem is TaskRow row) await EditTaskAsync(row.Id);
    }

    async void EditTask_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag?.ToString() is { } id) await EditTaskAsync(id);
    }

    /// <summary>
    /// Opens the editor prefilled from the task and applies the result: either a soft delete of the
    /// task and its active subtasks, or field, tag and subtask updates.
    /// </summary>
    async Task EditTaskAsync(string id)
    {
        var task = FindTask(id);
        if (task is null) return;
        // Turns the stored milliseconds into a local calendar date, dropping the time of day the
        // editor does not edit.
        var due = Long(task, "dueAt") is { } value
            ? (DateTime?)DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime.Date
            : null;
        var editor = new TaskEditWindow(task["title"]?.ToString(), task["description"]?.ToString(), task["priority"]?.ToString(), due, CategoryName(task["categoryId"]?.ToString()), TagNames(id), ActiveChildren(id).Select(child => child["title"]?.ToString() ?? "Untitled subtask").ToList(), completed: IsDone(task), timeBlocks: ActiveTimeBlocks(), timeBlockId: task["timeBlockId"]?.ToString()) { Owner = this };
        if (editor.ShowDialog() != true) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Deletion sets deletedAt instead of removing objects, so the change can sync. Each
        // touched item gets a higher syncVersion.
        if (editor.DeleteRequested)
        {
            task["deletedAt"] = now;
            Touch(task, now);
            foreach (var child in ActiveChildren(id))
            {
                child["deletedAt"] = now;
                Touch(child, now);
            }
            RefreshRows();
            await PushAsync();
            return;
        }
        // Read before the fields are overwritten so a completion toggle can be detected.
        var wasComplete = IsDone(task);
        task["title"] = editor.TaskTitle;
        task["description"] = editor.Description;
        task["priority"] = editor.Priority;
        task["dueAt"] = DueTimestamp(editor.DueDate);
        task["categoryId"] = ApplyCategory(editor.Category, now);
        // When the editor offered no time blocks, the stored block id is left unchanged.
        if (editor.TimeBlocksAvailable) task["timeBlockId"] = editor.TimeBlockId;
        // Status changes only when the checkbox was toggled, so an already completed task keeps
        // its original completedAt.
        if (editor.Completed != wasComplete)
        {
            task["status"] = editor.Completed ? "DONE" : "OPEN";
            task["completedAt"] = editor.Completed ? now : null;
        }
        Touch(task, now);
        ApplyTags(id, editor.Tags);
        ApplySubtasks(id, editor.Subtasks, now);
        RefreshRows();
        await PushAsync();
    }

    async void TaskCompleted_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: TaskRow row }) return;
        if (FindTask(row.Id) is not { } task) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Uses row.Completed as the requested state. The upload happens before the rows are
        // rebuilt.
        task["status"] = row.Completed ? "DONE" : "OPEN";
        task["completedAt"] = row.Completed ? now : null;
        Touch(task, now);
        await PushAsync();
        RefreshRows();
    }

    async void Priority_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded guard ignores selection events raised while rows are first bound.
        if (sender is not ComboBox { DataContext: TaskRow row } || !IsLoaded) return;
        // Returns when the priority is unchanged, which avoids a syncVersion bump and a pointless
        // upload.
        if (FindTask(row.Id) is not { } task || task["priority"]?.ToString() == row.Priority) return;
        task["priority"] = row.Priority;
        Touch(task, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        await PushAsync();
        RefreshRows();
    }

    void ShowHome()
    {
        // Stops any pairing poll and resets the filter to "Open" before showing the workspace.
        _pairCts?.Cancel();
        _filter = "Open";
        PageTitle.Text = "Tasks";
        SetWorkspace(IsPaired);
        // Rows are rebuilt only when data exists. When unpaired, SetWorkspace has already cleared
        // them.
        if (_backup is not null) RefreshRows();
    }

    public bool CanSyncFromTray => IsPaired;

    /// <summary>
    /// Falls back to the pairing state when the header text is not available.
    /// </summary>
    public string TrayStatusText => HeaderStatus?.Text ?? (IsPaired ? "Paired" : "Not paired");

    public void ShowTasksFromTray() => ShowHome();

    public async Task SyncFromTrayAsync() => await SyncFromServerAsync();

    public async Task ShowDevicesFromTrayAsync()
    {
        if (!IsPaired) return;
        await ShowDevicesPageAsync();
    }

    public async Task ShowConnectFromTrayAsync() => await StartPairingAsync();

    /// <summary>
    /// Any exception from the checker becomes a Failed result. Only an available update shows a
    /// dialog unconditionally; the up-to-date and failure messages appear only for manual checks.
    /// </summary>
    async Task CheckForUpdatesAsync(bool manual)
    {
        UpdateCheckResult result;
        try
        {
            result = await ReleaseUpdateChecker.CheckAsync(manual);
        }
        catch
        {
            result = new UpdateCheckResult(UpdateCheckStatus.Failed, null, "Update check failed");
        }
        switch (result.Status)
        {
            // An Available status without update info matches no case and shows nothing.
            case UpdateCheckStatus.Available when result.Info is { } update:
                // A required update takes this title whatever its severity.
                var title = update.Required
                    ? "Update required"
                    : update.Severity switch
                    {
                        UpdateSeverity.Breaking => "Compatibility update",
                        UpdateSeverity.Important => "Important update available",
                        UpdateSeverity.Major => "Major update available",
                        _ => "Update available"
                    };
                var minVersion = string.IsNullOrWhiteSpace(update.MinSupportedVersion) ? "" : $"\nMinimum supported version: {update.MinSupportedVersion}";
                if (MessageBox.Show(
                    $"Taskly {update.Version} is available ({update.UpdateType.ToUpperInvariant()}).\n\n{update.Summary}{minVersion}\n\nOpen the download page?",
                    title,
                    MessageBoxButton.YesNo,
                    update.Required ? MessageBoxImage.Warning : MessageBoxImage.Information) == MessageBoxResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(update.Url) { UseShellExecute = true });
                break;
            case UpdateCheckStatus.UpToDate:
                if (manual)
                    MessageBox.Show($"Taskly {ReleaseUpdateChecker.CurrentVersion} is up to date.", "No update available", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
            case UpdateCheckStatus.Failed:
                if (manual)
                    MessageBox.Show("Taskly couldn't reach the release feed right now. Try again later.", "Update check unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
        }
    }

    public async Task CheckUpdatesFromTrayAsync() => await CheckForUpdatesAsync(manual: true);

    /// <summary>
    /// Shows the task workspace and sets the header, buttons and subtitle for the given pairing
    /// state. Going unpaired also clears the task and device rows.
    /// </summary>
    void SetWorkspace(bool paired)
    {
        PairPanel.Visibility = Visibility.Collapsed;
        DevicesPanel.Visibility = Visibility.Collapsed;
        WorkspacePanel.Visibility = Visibility.Visible;
        HeaderStatus.Text = paired ? "Paired" : "Not paired";
        SyncButton.IsEnabled = paired;
        DevicesButton.IsEnabled = paired;
        PageSubtitle.Text = paired ? "Encrypted sync with your paired devices" : "Pair Android to start syncing.";
        TasksButton.Style = (Style)FindResource("HeaderNavButtonActive");
        DevicesButton.Style = (Style)FindResource("HeaderNavButton");
        ConnectNavButton.Style = (Style)FindResource("HeaderNavButton");
        SetActiveFilterTab(OpenFilterButton);
        if (!paired)
        {
            _rows.Clear();
            _devices.Clear();
            UpdateTaskListState();
        }
    }

    /// <summary>
    /// Gives the passed button the active pill style and every other filter button the inactive
    /// one.
    /// </summary>
    void SetActiveFilterTab(Button activeButton)
    {
        var inactive = (Style)FindResource("FilterPillButton");
        var active = (Style)FindResource("FilterPillButtonActive");
        foreach (var button in new[] { OpenFilterButton, CompletedFilterButton, ArchivedFilterButton, AllFilterButton })
            button.Style = ReferenceEquals(button, activeButton) ? active : inactive;
    }

    void UpdateTaskListState()
    {
        // Example: one row gives "1 task", and zero rows give "0 tasks" plus the empty state.
        TaskCountText.Text = $"{_rows.Count} {(_rows.Count == 1 ? "task" : "tasks")}";
        EmptyState.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Cancels any earlier poll, makes a fresh key pair, registers this machine with its public
    /// key, shows the code, link and QR, and then polls in the background.
    /// </summary>
    async Task StartPairingAsync()
    {
        _pairCts?.Cancel();
        _pairCts = new CancellationTokenSource();
        _pairKey?.Dispose();
        _pairKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The public key is sent as base64 SubjectPublicKeyInfo. The private key stays in
        // _pairKey.
        var receiverPublicKey = Convert.ToBase64String(_pairKey.ExportSubjectPublicKeyInfo());
        try
        {
            var response = await _api.StartPairingAsync(Environment.MachineName, receiverPublicKey);
            // The null-forgiving operators make missing fields throw, and the catch below reports
            // that as a pairing error.
            _pairId = response["pairId"]!.GetValue<string>();
            var code = response["code"]!.GetValue<string>();
            var uri = response["qrUrl"]!.GetValue<string>();
            var shortUri = response["shortUrl"]?.GetValue<string>() ?? uri;
            PairCodeText.Text = code;
            PairUrlText.Text = shortUri;
            PairUrlQrText.Text = shortUri;
            PairStatusText.Text = "Waiting for approval on Android…";
            // The QR image encodes the full qrUrl, while the text shows shortUrl when the server
            // sends one.
            PairQrImage.Source = MakeQr(uri);
            PairPanel.Visibility = Visibility.Visible;
            DevicesPanel.Visibility = Visibility.Collapsed;
            WorkspacePanel.Visibility = Visibility.Collapsed;
            TasksButton.Style = (Style)FindResource("HeaderNavButton");
            DevicesButton.Style = (Style)FindResource("HeaderNavButton");
            ConnectNavButton.Style = (Style)FindResource("HeaderNavButtonActive");
            // Not awaited; the token ties this loop to this attempt, so starting another pairing
            // cancels it.
            _ = PollPairingAsync(_pairId, _pairCts.Token);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Taskly pairing", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Polls every three seconds for at most 100 attempts, about five minutes, and stops silently
    /// when cancelled or when the attempts run out. An error whose message contains "expired" ends
    /// polling; any other error is shown and the next attempt polls again.
    /// </summary>
    async Task PollPairingAsync(string id, CancellationToken ct)
    {
        for (var attempt = 0; attempt < 100 && !ct.IsCancellationRequested; attempt++)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (OperationCanceledException) { return; }
            // Checked again because cancellation can land between the delay finishing and the next
            // request.
            if (ct.IsCancellationRequested) return;
            try
            {
                var response = await _api.PollPairingAsync(id);
                var status = response["status"]?.GetValue<string>();
                // The status text is written through Dispatcher.Invoke.
                Dispatcher.Invoke(() => PairStatusText.Text = status == "pending" ? "Waiting for approval on Android…" : $"Status: {status}");
                // Any status other than "approved" keeps polling until the attempts run out.
                if (status != "approved") continue;
                // Unseals the sync key with the pairing id and the private key made in
                // StartPairingAsync.
                var syncKey = TasklyCrypto.UnsealSyncKey(response["sealedSyncKey"]!.GetValue<string>(), id, _pairKey!);
                _local.SyncKey = Convert.ToBase64String(syncKey);
                _local.DeviceToken = response["deviceToken"]!.GetValue<string>();
                _local.DeviceId = response["deviceId"]!.GetValue<string>();
                // Revision 0 makes the first sync take the server's snapshot.
                _local.Revision = 0;
                _local.Save();
                // The key is stored as a base64 string, so the raw byte copy is zeroed once saved.
                CryptographicOperations.ZeroMemory(syncKey);
                Dispatcher.Invoke(() => SetWorkspace(paired: true));
                await SyncFromServerAsync();
                return;
            }
            catch (Exception ex) when (ex.Message.Contains("expired", StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.Invoke(() => PairStatusText.Text = "Pairing expired. Create a new code.");
                return;
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => PairStatusText.Text = $"Pairing issue: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Renders the text as a QR PNG at error correction level Q and 8 pixels per module.
    /// </summary>
    static BitmapImage MakeQr(string value)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data).GetGraphic(8);
        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // OnLoad makes EndInit read the whole stream, so disposing the stream when the method
        // returns does not affect the image.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Replaces _backup with the server snapshot, or merges them while local edits are unpushed. A
    /// pending push is then retried, and an Unauthorized reply resets the pairing.
    /// </summary>
    async Task SyncFromServerAsync()
    {
        if (!IsPaired) return;
        try
        {
            HeaderStatus.Text = "Syncing…";
            var response = await _api.GetSnapshotAsync(_local.DeviceToken!);
            if (response["snapshot"] is not JsonObject envelope)
            {
                // With no remote snapshot, local edits that never reached the server are kept and
                // pushed below.
                _backup = _hasUnpushedChanges && _backup is not null ? _backup : EmptyBackup();
                // Revision 0 tells the next push there is no server copy yet.
                _local.Revision = 0;
            }
            else
            {
                // The revision is recorded before decrypting, so the next push builds on this
                // snapshot.
                _local.Revision = envelope["revision"]?.GetValue<long>() ?? 0;
                var remote = TasklyCrypto.DecryptSnapshot(envelope["payload"]!.GetValue<string>(), SyncKey);
                // Merging keeps local edits that failed to upload; otherwise the remote copy
                // replaces the local one outright.
                _backup = _hasUnpushedChanges && _backup is not null ? SnapshotMerge.Merge(_backup, remote) : remote;
                // Normalisation runs only on decoded snapshots; a fresh empty backup needs none.
                NormalizeBackup();
            }
            _local.Save();
            RefreshRows();
            // After a merge the combined data is uploaded at once; otherwise the header reports
            // success.
            if (_hasUnpushedChanges)
                await PushAsync();
            else
                HeaderStatus.Text = "Synced just now";
        }
        catch (TasklyApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ResetRevokedPairing();
        }
        catch (Exception ex) { HeaderStatus.Text = "Sync issue"; MessageBox.Show(this, ex.Message, "Taskly sync", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Encrypts the whole dataset and uploads it against _local.Revision. The flag is set first so
    /// that a failed upload leaves the edits marked for the next sync.
    /// </summary>
    async Task PushAsync()
    {
        if (!IsPaired || _backup is null) return;
        _hasUnpushedChanges = true;
        try
        {
            HeaderStatus.Text = "Saving…";
            // Up to four upload attempts. A revision conflict on any of the first three merges in
            // the latest remote copy and retries.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    // Each attempt restamps exportedAt, including retries after a merge.
                    _backup["exportedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var encrypted = TasklyCrypto.EncryptSnapshot(_backup, SyncKey);
                    var response = await _api.PutSnapshotAsync(_local.DeviceToken!, encrypted, _local.Revision);
                    // Uses the server's revision, or the old revision plus one when the reply
                    // omits it.
                    _local.Revision = response["revision"]?.GetValue<long>() ?? _local.Revision + 1;
                    _local.Save();
                    _hasUnpushedChanges = false;
                    HeaderStatus.Text = "Synced just now";
                    return;
                }
                catch (Exception ex) when (attempt < 3 && ex.Message.Contains("revision conflict", StringComparison.OrdinalIgnoreCase))
                {
                    HeaderStatus.Text = "Merging changes…";
                    await MergeLatestRemoteAsync();
                }
            }
        }
        catch (TasklyApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ResetRevokedPairing();
        }
        catch (Exception ex) { HeaderStatus.Text = "Sync issue"; MessageBox.Show(this, ex.Message, "Taskly sync", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Fetches the current server copy and merges it into _backup. With no server snapshot only the
    /// revision resets to 0 and local data stays as it is.
    /// </summary>
    async Task MergeLatestRemoteAsync()
    {
        var response = await _api.GetSnapshotAsync(_local.DeviceToken!);
        if (response["snapshot"] is not JsonObject envelope)
        {
            _local.Revision = 0;
            return;
        }
        _local.Revision = envelope["revision"]?.GetValue<long>() ?? 0;
        var remote = TasklyCrypto.DecryptSnapshot(envelope["payload"]!.GetValue<string>(), SyncKey);
        _backup = SnapshotMerge.Merge(_backup, remote);
        NormalizeBackup();
        RefreshRows();
    }

    /// <summary>
    /// Marks a task as changed by this device. Example: syncVersion 3 becomes 4, and a missing one
    /// becomes 1.
    /// </summary>
    void Touch(JsonObject task, long now)
    {
        task["updatedAt"] = now;
        task["syncVersion"] = (Long(task, "syncVersion") ?? 0) + 1;
        task["sourceDeviceId"] = DeviceSource;
    }

    /// <summary>
    /// Falls back to a fixed id when no device id has been stored.
    /// </summary>
    string DeviceSource => string.IsNullOrWhiteSpace(_local.DeviceId) ? "taskly-windows" : _local.DeviceId!;

    /// <summary>
    /// Fills a blank status from completedAt, moves a numeric dueDate into dueAt when dueAt is
    /// missing, and always removes dueDate.
    /// </summary>
    void NormalizeBackup()
    {
        if (_backup is null) return;
        foreach (var task in Tasks.OfType<JsonObject>())
        {
            if (string.IsNullOrWhiteSpace(task["status"]?.ToString()))
                task["status"] = Long(task, "completedAt") is null ? "OPEN" : "DONE";
            if (Long(task, "dueAt") is null && Long(task, "dueDate") is { } dueDate)
                task["dueAt"] = dueDate;
            task.Remove("dueDate");
        }
    }

    /// <summary>
    /// A blank dataset in the version-2 backup format, with every collection present and empty.
    /// </summary>
    static JsonObject EmptyBackup() => new()
    {
        ["format"] = "taskly-backup",
        ["version"] = 2,
        ["exportedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        ["categories"] = new JsonArray(),
        ["tasks"] = new JsonArray(),
        ["tags"] = new JsonArray(),
        ["taskTags"] = new JsonArray(),
        ["comments"] = new JsonArray(),
        ["timeEntries"] = new JsonArray(),
        ["focusSessions"] = new JsonArray(),
        ["routines"] = new JsonArray(),
        ["achievements"] = new JsonArray(),
        ["attachments"] = new JsonArray(),
        ["history"] = new JsonArray(),
        ["timeBlocks"] = new JsonArray()
    };

    /// <summary>
    /// Returns null for a missing key, a JSON null or any value GetValue cannot read as a long,
    /// such as the string "123".
    /// </summary>
    static long? Long(JsonObject value, string key)
    {
        try { return value[key]?.GetValue<long>(); } catch { return null; }
    }

    /// <summary>
    /// Rebuilds the task rows from _backup with the filter and search applied, then refreshes the
    /// focus bar, the routines and the count. With no data it only refreshes those.
    /// </summary>
    void RefreshRows()
    {
        _rows.Clear();
        if (_backup is null) { RenderFocusAndRoutines(); UpdateTaskListState(); return; }
        var query = SearchBox.Text.Trim();
        foreach (var task in Tasks.OfType<JsonObject>())
        {
            // Subtasks never get rows of their own; they are counted in their parent's meta text.
            if (!string.IsNullOrWhiteSpace(task["parentTaskId"]?.ToString())) continue;
            if (Long(task, "deletedAt") is not null) continue;
            var archived = Long(task, "archivedAt") is not null;
            if (_filter == "Archived" && !archived) continue;
            // Because archived tasks show only under "Archived", "All" lists open and completed
            // tasks but no archived ones.
            if (_filter != "Archived" && archived) continue;
            var complete = IsDone(task);
            if (_filter == "Open" && complete) continue;
            if (_filter == "Completed" && !complete) continue;
            var id = task["id"]?.GetValue<string>() ?? "";
            var title = task["title"]?.GetValue<string>() ?? "Untitled task";
            var category = CategoryName(task["categoryId"]?.ToString());
            var tags = TagNames(id).ToArray();
            // The search covers title, description, category name and tag names joined with
            // spaces.
            var searchable = $"{title} {task["description"]} {category} {string.Join(' ', tags)}";
            // A case-insensitive substring match; an empty query keeps every task.
            if (query.Length > 0 && !searchable.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
            var priority = task["priority"]?.GetValue<string>() ?? "C";
            var childCount = ActiveChildren(id).Count;
            // Example: priority "B", category "Home", tags a and b, and 3 subtasks give "10 pts ·
            // Home · #a #b · 3 subtasks".
            var meta = new List<string> { $"{PriorityPoints(priority)} pts" };
            if (Long(task, "dueAt") is { } millis) meta.Add($"Due {DateTimeOffset.FromUnixTimeMilliseconds(millis).LocalDateTime:d}");
            if (!string.IsNullOrWhiteSpace(category)) meta.Add(category);
            if (TimeBlockLabel(task["timeBlockId"]?.ToString()) is { } timeBlockLabel) meta.Add(timeBlockLabel);
            if (tags.Length > 0) meta.Add("#" + string.Join(" #", tags));
            if (childCount > 0) meta.Add($"{childCount} subtasks");
            _rows.Add(new TaskRow { Id = id, Title = title, Completed = complete, Priority = priority, Meta = string.Join(" · ", meta), FocusVisibility = CanStartFocus(task) ? Visibility.Visible : Visibility.Collapsed });
        }
        RenderFocusAndRoutines();
        UpdateTaskListState();
    }

    /// <summary>
    /// Case-insensitive; an unknown priority is worth 0 points.
    /// </summary>
    static int PriorityPoints(string priority) => priority.ToUpperInvariant() switch { "S" => 20, "A" => 15, "B" => 10, "C" => 5, "D" => 3, "E" => 2, "F" => 1, _ => 0 };

    static bool IsDone(JsonObject task)
    {
        // Either a "DONE" status or any numeric completedAt counts as done.
        return string.Equals(task["status"]?.ToString(), "DONE", StringComparison.OrdinalIgnoreCase) || Long(task, "completedAt") != null;
    }

    JsonObject? FindTask(string id) => Tasks.OfType<JsonObject>().FirstOrDefault(task => task["id"]?.ToString() == id);

    /// <summary>
    /// Only children that are not deleted, ordered by subtaskPosition, with a missing position
    /// sorting as 0.
    /// </summary>
    List<JsonObject> ActiveChildren(string parentId) => Tasks.OfType<JsonObject>()
        .Where(child => child["parentTaskId"]?.ToString() == parentId && Long(child, "deletedAt") is null)
        .OrderBy(child => Long(child, "subtaskPosition") ?? 0).ToList();

    /// <summary>
    /// Blocks without an id or with a deletedAt are left out, and the rest are ordered by position.
    /// </summary>
    List<(string Id, string Label)> ActiveTimeBlocks()
    {
        var blocks = _backup?["timeBlocks"] as JsonArray ?? [];
        return blocks.OfType<JsonObject>()
            .Where(block => Long(block, "deletedAt") is null && !string.IsNullOrWhiteSpace(block["id"]?.ToString()))
            .OrderBy(block => Long(block, "position") ?? 0)
            .Select(block => (block["id"]!.ToString(), FormatTimeBlock(block)))
            .ToList();
    }

    /// <summary>
    /// Minutes since midnight become hh:mm. Example: start 540 and end 615 give "name ·
    /// 09:00–10:15". Without both numbers only the name is shown.
    /// </summary>
    static string FormatTimeBlock(JsonObject block)
    {
        var name = block["name"]?.ToString() ?? "";
        if (Long(block, "startMinutes") is not { } start || Long(block, "endMinutes") is not { } end) return name;
        return $"{name} · {start / 60:00}:{start % 60:00}–{end / 60:00}:{end % 60:00}";
    }

    /// <summary>
    /// Null when the task has no block or its block is inactive, which leaves the block out of the
    /// meta text.
    /// </summary>
    string? TimeBlockLabel(string? timeBlockId) => string.IsNullOrWhiteSpace(timeBlockId)
        ? null
        : ActiveTimeBlocks().Where(block => block.Id == timeBlockId).Select(block => block.Label).FirstOrDefault();

    /// <summary>
    /// Gives "" when the id is null or matches no category.
    /// </summary>
    string CategoryName(string? categoryId) => Categories.OfType<JsonObject>().FirstOrDefault(category => category["id"]?.ToString() == categoryId)?["name"]?.ToString() ?? "";

    /// <summary>
    /// Collects the tag ids linked to the task, then returns the names of those tags; blank ids and
    /// names are skipped. The result is evaluated lazily.
    /// </summary>
    IEnumerable<string> TagNames(string taskId)
    {
        var tagIds = TaskTags.OfType<JsonObject>().Where(item => item["taskId"]?.ToString() == taskId).Select(item => item["tagId"]?.ToString() ?? "").Where(id => id.Length > 0).ToHashSet();
        return Tags.OfType<JsonObject>().Where(tag => tagIds.Contains(tag["id"]?.ToString() ?? "")).Select(tag => tag["name"]?.ToString() ?? "").Where(name => name.Length > 0);
    }

    /// <summary>
    /// Matches an existing category by name, ignoring case, or creates one. A blank name gives
    /// null, which clears the task's category.
    /// </summary>
    string? ApplyCategory(string categoryName, long now)
    {
        var clean = categoryName.Trim();
        if (clean.Length == 0) return null;
        var existing = Categories.OfType<JsonObject>().FirstOrDefault(category => string.Equals(category["name"]?.ToString(), clean, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing["id"]?.ToString();
        var id = Guid.NewGuid().ToString();
        // A new category's position is the count before it is added, so it goes last.
        Categories.Add(new JsonObject { ["id"] = id, ["name"] = clean, ["color"] = 0xFF86E0B2L, ["position"] = Categories.Count, ["createdAt"] = now });
        return id;
    }

    /// <summary>
    /// Replaces all of a task's tag links with links to the given names, creating tags that do not
    /// exist yet.
    /// </summary>
    void ApplyTags(string taskId, IReadOnlyList<string> names)
    {
        // Removes links back to front so the indices still to be visited stay valid.
        for (var index = TaskTags.Count - 1; index >= 0; index--)
            if (TaskTags[index] is JsonObject link && link["taskId"]?.ToString() == taskId) TaskTags.RemoveAt(index);
        foreach (var name in names)
        {
            var normalized = name.Trim().ToLowerInvariant();
            if (normalized.Length == 0) continue;
            // Tags are matched on the trimmed, lower-cased name, so "Work" and " work" share one
            // tag record.
            var tag = Tags.OfType<JsonObject>().FirstOrDefault(item => item["normalizedName"]?.ToString() == normalized);
            if (tag is null)
            {
                tag = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = name.Trim(), ["normalizedName"] = normalized };
                Tags.Add(tag);
            }
            TaskTags.Add(new JsonObject { ["taskId"] = taskId, ["tagId"] = tag["id"]?.ToString() });
        }
    }

    /// <summary>
    /// Matches titles to active children by position. Example: with 3 children and 2 titles, the
    /// first two are renamed and the third is soft-deleted; with 4 titles, one new subtask is
    /// added.
    /// </summary>
    void ApplySubtasks(string taskId, IReadOnlyList<string> titles, long now)
    {
        var existing = ActiveChildren(taskId);
        for (var index = 0; index < titles.Count; index++)
        {
            if (index < existing.Count)
            {
                existing[index]["title"] = titles[index];
                existing[index]["subtaskPosition"] = index;
                Touch(existing[index], now);
                existing[index]["deletedAt"] = null;
            }
            else
                Tasks.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["title"] = titles[index], ["description"] = "", ["priority"] = "C", ["status"] = "OPEN", ["categoryId"] = null, ["parentTaskId"] = taskId, ["subtaskPosition"] = index, ["dueAt"] = null, ["createdAt"] = now, ["updatedAt"] = now, ["syncVersion"] = 1, ["sourceDeviceId"] = DeviceSource, ["completedAt"] = null, ["archivedAt"] = null, ["deletedAt"] = null });
        }
        // Children beyond the new title count are soft-deleted.
        for (var index = titles.Count; index < existing.Count; index++)
        {
            existing[index]["deletedAt"] = now;
            Touch(existing[index], now);
        }
    }

    static long? DueTimestamp(DateTime? dueDate)
    {
        if (dueDate is not { } value) return null;
        // Stores the chosen date as local noon converted to epoch milliseconds; reading it back
        // with LocalDateTime.Date in EditTaskAsync returns the same date.
        return new DateTimeOffset(DateTime.SpecifyKind(value.Date.AddHours(12), DateTimeKind.Local)).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Unlike the arrays below, a missing "tasks" array is not created here.
    /// </summary>
    JsonArray Tasks => _backup?["tasks"] as JsonArray ?? [];
    JsonArray Categories => EnsureArray("categories");
    JsonArray Tags => EnsureArray("tags");
    JsonArray TaskTags => EnsureArray("taskTags");

    /// <summary>
    /// Returns the named array, creating and attaching it when it is missing or not an array.
    /// Without a dataset it returns an unattached empty array.
    /// </summary>
    JsonArray EnsureArray(string key)
    {
        if (_backup is null) return [];
        if (_backup[key] is JsonArray array) return array;
        var created = new JsonArray();
        _backup[key] = created;
        return created;
    }

    /// <summary>
    /// Display row for one routine in the routine strip, built in RenderFocusAndRoutines.
    /// </summary>
    sealed class RoutineRow
    {
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public string Meta { get; init; } = "";
        public string PauseLabel { get; init; } = "";
    }

    /// <summary>
    /// Display row for one device in the device list; RevokeVisibility hides the revoke button on
    /// this PC's own row.
    /// </summary>
    sealed class DeviceRow
    {
        public Visibility RevokeVisibility { get; init; }
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Meta { get; init; } = "";
    }
}
