/*
 * Checks a JSON release feed for a newer Windows build. CheckAsync downloads the feed from
 * AppConfig.ReleaseFeedUrl through one shared HttpClient, reads each field as text and compares
 * the feed version with the running assembly's three-part version. Only a strictly newer feed
 * version gives Available with the release details; otherwise the result is UpToDate with no
 * details.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Taskly.Windows;

internal enum UpdateSeverity { Normal, Major, Important, Breaking }

internal enum UpdateCheckStatus { Available, UpToDate, Failed }

internal sealed record UpdateCheckResult(UpdateCheckStatus Status, ReleaseUpdateInfo? Info, string? Message);

internal static class ReleaseUpdateChecker
{
    /// <summary>
    /// One client is shared by every check; after 20 seconds a hung request fails with an
    /// exception.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static string CurrentVersion => typeof(ReleaseUpdateChecker).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// Reads the release feed; network and parse errors throw, and the caller reports them as a
    /// failed check.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(bool manual)
    {
        var feed = JsonNode.Parse(await Http.GetStringAsync(AppConfig.ReleaseFeedUrl))!.AsObject();
        var versionText = Text(feed, "version");
        // Text returns "" for an absent key, so a missing or malformed version makes Version.Parse
        // throw.
        var version = Version.Parse(versionText);
        var current = Version.Parse(CurrentVersion);
        var minSupported = Text(feed, "minSupportedVersion");
        var importance = Text(feed, "importance");
        // Required is true when the feed says required true, or when minSupportedVersion parses
        // and the running version is below it; with 1.0.0 running and minimum 1.0.1 it is true
        // even when required is false. Severity matches importance against the enum names ignoring
        // case, so IMPORTANT gives Important, while an unknown word such as urgent falls back to
        // Normal, the first member.
        var info = new ReleaseUpdateInfo(
            versionText,
            Text(feed, "title"),
            Text(feed, "summary"),
            Text(feed, "url"),
            Text(feed, "updateType"),
            importance,
            feed["required"]?.GetValue<bool>() == true || (Version.TryParse(minSupported, out var min) && current < min),
            minSupported,
            Text(feed, "releasedAt"),
            Enum.GetValues<UpdateSeverity>().FirstOrDefault(severity => string.Equals(severity.ToString(), importance, StringComparison.OrdinalIgnoreCase)));
        // Equal versions, or a feed older than the running build, both give UpToDate.
        return version > current
            ? new UpdateCheckResult(UpdateCheckStatus.Available, info, null)
            : new UpdateCheckResult(UpdateCheckStatus.UpToDate, null, null);
    }

    /// <summary>
    /// A missing key or JSON null becomes ""; a number or boolean comes back as its JSON text.
    /// </summary>
    static string Text(JsonObject feed, string key) => feed[key]?.ToString() ?? "";
}
