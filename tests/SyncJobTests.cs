using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

namespace Taskly.Windows.Tests;

/// <summary>
/// The paired jobs, through the program's own client, crypto, merge and update checker as the main
/// window joins them, against the sync service stand-in.
/// </summary>
public class SyncJobTests(SyncServiceFixture service) : IClassFixture<SyncServiceFixture>
{
    [Fact]
    public async Task PairingGivesTheKeyThatOpensThePhonesBackup()
    {
        var (api, token, _, key) = await PairAsync();
        await PhonePutAsync("""{"format": "taskly-backup", "tasks": [{"id": "phone-task", "title": "From the phone"}]}""");

        var snapshot = (await api.GetSnapshotAsync(token))["snapshot"]!;

        var backup = TasklyCrypto.DecryptSnapshot(snapshot["payload"]!.GetValue<string>(), key);
        Assert.Equal("From the phone", backup["tasks"]![0]!["title"]!.GetValue<string>());
    }

    [Fact]
    public async Task PushConflictsOnAStaleRevisionAndSucceedsAfterMerging()
    {
        var (api, token, _, key) = await PairAsync();
        var current = await PhonePutAsync("""{"format": "taskly-backup", "tasks": [{"id": "phone-task", "title": "From the phone", "updatedAt": 100}]}""");
        var local = TasklyCrypto.DecryptSnapshot((await api.GetSnapshotAsync(token))["snapshot"]!["payload"]!.GetValue<string>(), key);
        local["tasks"]!.AsArray().Add(new JsonObject { ["id"] = "pc-task", ["title"] = "From the PC", ["updatedAt"] = 200 });

        // A push based on the revision the phone just produced is accepted and raises the revision
        // by one.
        var pushed = await api.PutSnapshotAsync(token, TasklyCrypto.EncryptSnapshot(local, key), current);
        Assert.Equal(current + 1, pushed["revision"]!.GetValue<long>());

        // This phone write moves the server past current + 1. The next push based on current + 1
        // is stale, gets 409, and surfaces as TasklyApiException with the server's message.
        await PhonePutAsync("""{"format": "taskly-backup", "tasks": [{"id": "phone-task", "title": "Edited on the phone", "updatedAt": 300}]}""");
        local["tasks"]!.AsArray().Add(new JsonObject { ["id"] = "pc-task-2", ["title"] = "Also from the PC", ["updatedAt"] = 400 });
        var stale = await Assert.ThrowsAsync<TasklyApiException>(() => api.PutSnapshotAsync(token, TasklyCrypto.EncryptSnapshot(local, key), current + 1));
        Assert.Contains("revision conflict", stale.Message);

        var latest = (await api.GetSnapshotAsync(token))["snapshot"]!;
        // Trace: the latest remote holds only phone-task at updatedAt 300, while local has it at
        // 100 plus pc-task and pc-task-2. The merge keeps the remote edit and both local-only
        // tasks, giving the three titles checked below.
        var merged = SnapshotMerge.Merge(local, TasklyCrypto.DecryptSnapshot(latest["payload"]!.GetValue<string>(), key));
        var retried = await api.PutSnapshotAsync(token, TasklyCrypto.EncryptSnapshot(merged, key), latest["revision"]!.GetValue<long>());

        Assert.Equal(latest["revision"]!.GetValue<long>() + 1, retried["revision"]!.GetValue<long>());
        var phoneReads = JsonNode.Parse(await service.Phone.GetStringAsync("stub/phone/snapshot"))!;
        var titles = phoneReads["tasks"]!.AsArray().Select(task => task!["title"]!.GetValue<string>()).Order();
        Assert.Equal(["Also from the PC", "Edited on the phone", "From the PC"], titles);
    }

    [Fact]
    public async Task DevicesListThisDeviceAndItsOwnRevocationEndsItsAccess()
    {
        var (api, token, deviceId, _) = await PairAsync();

        var listed = await api.GetDevicesAsync(token);

        Assert.Equal(deviceId, listed["currentDeviceId"]!.GetValue<string>());
        var platforms = listed["devices"]!.AsArray().ToDictionary(device => device!["id"]!.GetValue<string>(), device => device!["platform"]!.GetValue<string>());
        Assert.Equal("windows", platforms[deviceId]);
        Assert.Contains("android", platforms.Values);

        // A device may revoke itself; afterwards its own token is refused with 401.
        await api.RevokeDeviceAsync(token, deviceId);

        var refused = await Assert.ThrowsAsync<TasklyApiException>(() => api.GetDevicesAsync(token));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task UpdateCheckReadsTheReleaseFeed()
    {
        // These assertions need the running build to be below 1.0.1: required is false here, so
        // Required must come from minSupportedVersion.
        File.WriteAllText(service.ReleaseFile, """{"version": "1.1.0", "updateType": "minor", "importance": "IMPORTANT", "required": false, "minSupportedVersion": "1.0.1"}""");
        var newer = await ReleaseUpdateChecker.CheckAsync(manual: true);
        Assert.Equal(UpdateCheckStatus.Available, newer.Status);
        Assert.Equal(UpdateSeverity.Important, newer.Info!.Severity);
        Assert.True(newer.Info.Required);

        // urgent is no severity name, so Severity is Normal, and required true sets Required by
        // itself.
        File.WriteAllText(service.ReleaseFile, """{"version": "2.0.0", "importance": "urgent", "required": true, "minSupportedVersion": "0.9.0"}""");
        var flagged = await ReleaseUpdateChecker.CheckAsync(manual: false);
        Assert.Equal(UpdateSeverity.Normal, flagged.Info!.Severity);
        Assert.True(flagged.Info.Required);

        // With $$ single braces stay literal and {{…}} interpolates; a feed version equal to the
        // running one gives UpToDate.
        File.WriteAllText(service.ReleaseFile, $$"""{"version": "{{ReleaseUpdateChecker.CurrentVersion}}", "minSupportedVersion": "0.9.0"}""");
        Assert.Equal(UpdateCheckStatus.UpToDate, (await ReleaseUpdateChecker.CheckAsync(manual: true)).Status);

        // Truncated JSON makes parsing throw, and CheckAsync lets the exception escape.
        File.WriteAllText(service.ReleaseFile, """{"version": """);
        await Assert.ThrowsAnyAsync<Exception>(() => ReleaseUpdateChecker.CheckAsync(manual: true));
    }

    async Task<(TasklyApiClient Api, string Token, string DeviceId, byte[] Key)> PairAsync()
    {
        var api = new TasklyApiClient();
        using var deviceKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // Only the public key goes to the service; the private key stays in deviceKey until
        // unsealing, and using disposes it when the method returns.
        var started = await api.StartPairingAsync("Test PC", Convert.ToBase64String(deviceKey.ExportSubjectPublicKeyInfo()));
        var pairId = started["pairId"]!.GetValue<string>();
        Assert.Equal("pending", (await api.PollPairingAsync(pairId))["status"]!.GetValue<string>());

        (await service.Phone.PostAsync($"stub/pairings/{started["code"]}/approve", null)).EnsureSuccessStatusCode();

        var approved = await api.PollPairingAsync(pairId);
        Assert.Equal("approved", approved["status"]!.GetValue<string>());
        // The pairing id is the seal's associated data, so it must be the id this pairing was
        // started with.
        var key = TasklyCrypto.UnsealSyncKey(approved["sealedSyncKey"]!.GetValue<string>(), pairId, deviceKey);
        return (api, approved["deviceToken"]!.GetValue<string>(), approved["deviceId"]!.GetValue<string>(), key);
    }

    async Task<long> PhonePutAsync(string backup)
    {
        var response = await service.Phone.PutAsJsonAsync("stub/phone/snapshot", JsonNode.Parse(backup));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["revision"]!.GetValue<long>();
    }
}
