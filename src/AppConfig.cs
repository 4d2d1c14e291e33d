namespace Taskly.Windows;

/// <summary>
/// Settings come from environment variables, read each time they are used.
/// </summary>
internal static class AppConfig
{
    public static string SyncBaseUrl => Setting("TASKLY_SYNC_URL") ?? "http://localhost:5080/";

    public static string ReleaseFeedUrl => Setting("TASKLY_RELEASE_FEED_URL") ?? SyncBaseUrl.TrimEnd('/') + "/v1/releases/windows/latest";

    static string? Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
