using System.Diagnostics;

namespace Taskly.Windows.Tests;

/// <summary>
/// Starts the sync service stand-in from stubs/ on a free loopback port and points the program's
/// setting at it; the phone's side of the stand-in is reached through Phone.
/// </summary>
public sealed class SyncServiceFixture : IDisposable
{
    readonly Process _server;

    public string ReleaseFile { get; } = Path.GetTempFileName();
    public HttpClient Phone { get; }

    public SyncServiceFixture()
    {
        var arguments = new[] { Path.Combine(AppContext.BaseDirectory, "SyncServer.dll"), "--urls", "http://127.0.0.1:0", "--ReleaseFile", ReleaseFile };
        _server = Process.Start(new ProcessStartInfo("dotnet", arguments) { RedirectStandardOutput = true })!;
        string? line;
        while ((line = _server.StandardOutput.ReadLine()) is not null && !line.Contains("Now listening on: ")) { }
        if (line is null) throw new InvalidOperationException("The sync service stand-in did not start.");
        _ = _server.StandardOutput.ReadToEndAsync();
        var url = line[(line.IndexOf("http", StringComparison.Ordinal))..].Trim() + "/";
        Environment.SetEnvironmentVariable("TASKLY_SYNC_URL", url);
        Phone = new HttpClient { BaseAddress = new Uri(url) };
    }

    public void Dispose()
    {
        _server.Kill(entireProcessTree: true);
        File.Delete(ReleaseFile);
    }
}
