// Stand-in for the task client's sync service and for the owner's Android phone, neither of which
// can be had here. State lives in memory; the phone's side is reached under stub/.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Taskly.Windows;

var app = WebApplication.Create(args);
var releaseFile = app.Configuration["ReleaseFile"] ?? Path.Combine(app.Environment.ContentRootPath, "release.json");
var state = new object();
var pairings = new List<Pairing>();
var devices = new List<Device> { new("Android phone", "android") };
var syncKey = RandomNumberGenerator.GetBytes(32);
long revision = 0;
string? payload = null;

static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

// Any accepted device call marks the device as seen; an unknown or revoked token gives null.
Device? Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : request.Headers["X-Taskly-Device-Token"].ToString();
    var device = devices.FirstOrDefault(device => !device.Revoked && token.Length > 0 && device.Token == token);
    if (device is not null) device.LastSeenAt = Now();
    return device;
}

IResult AsDevice(HttpRequest request, Func<Device, IResult> handle)
{
    lock (state) return Caller(request) is { } device ? handle(device) : Error(401, "device not authorized");
}

app.MapPost("v1/pairings", (PairingRequest body, HttpRequest request) =>
{
    var pairing = new Pairing(body.ClientName, body.ClientPlatform, body.PublicKey);
    lock (state) pairings.Add(pairing);
    var link = $"{request.Scheme}://{request.Host}/pair";
    return Results.Json(new { pairId = pairing.Id, code = pairing.Code, qrUrl = $"{link}?id={pairing.Id}&code={pairing.Code}", shortUrl = $"{link}/{pairing.Code}" });
});

app.MapGet("v1/pairings/{id}", (string id) =>
{
    lock (state)
    {
        if (pairings.FirstOrDefault(pairing => pairing.Id == id) is not { } pairing) return Error(404, "pairing not found");
        if (pairing.Approval is { } approval) return Results.Text(approval.ToJsonString(), "application/json");
        return pairing.Expired ? Error(410, "pairing expired") : Results.Json(new { status = "pending" });
    }
});

app.MapGet("v1/devices", (HttpRequest request) => AsDevice(request, caller => Results.Json(new
{
    currentDeviceId = caller.Id,
    devices = devices.Where(device => !device.Revoked).Select(device => new { id = device.Id, name = device.Name, platform = device.Platform, last_seen_at = device.LastSeenAt })
})));

app.MapDelete("v1/devices/{id}", (string id, HttpRequest request) => AsDevice(request, caller =>
{
    if (devices.FirstOrDefault(device => device.Id == id && !device.Revoked) is not { } device) return Error(404, "device not found");
    device.Revoked = true;
    return Results.Json(new { currentDeviceId = caller.Id });
}));

app.MapGet("v1/snapshot", (HttpRequest request) => AsDevice(request, _ =>
    Results.Json(new { snapshot = payload is null ? null : new { revision, payload } })));

app.MapPut("v1/snapshot", (SnapshotPut body, HttpRequest request) => AsDevice(request, _ =>
{
    if (body.BaseRevision != revision) return Error(409, "revision conflict");
    payload = body.Payload;
    return Results.Json(new { revision = ++revision });
}));

app.MapGet("v1/releases/windows/latest", () => Results.Text(File.ReadAllText(releaseFile), "application/json"));

// The phone's side: it approves a pairing by its code and seals the sync key to the new device.
app.MapPost("stub/pairings/{code}/approve", (string code) =>
{
    lock (state)
    {
        if (pairings.LastOrDefault(pairing => pairing.Code == code && pairing.Approval is null) is not { } pairing) return Error(404, "pairing not found");
        if (pairing.Expired) return Error(410, "pairing expired");
        var device = new Device(pairing.ClientName, pairing.ClientPlatform);
        devices.Add(device);
        pairing.Approval = new JsonObject
        {
            ["status"] = "approved",
            ["sealedSyncKey"] = Seal(syncKey, pairing.PublicKey, pairing.Id),
            ["deviceToken"] = device.Token,
            ["deviceId"] = device.Id
        };
        return Results.Json(new { deviceId = device.Id });
    }
});

// The phone puts a plain backup, encrypted here with the sync key as the next revision.
app.MapPut("stub/phone/snapshot", (JsonObject backup) =>
{
    lock (state)
    {
        payload = TasklyCrypto.EncryptSnapshot(backup, syncKey);
        return Results.Json(new { revision = ++revision });
    }
});

app.MapGet("stub/phone/snapshot", () =>
{
    lock (state)
        return payload is null ? Error(404, "no snapshot") : Results.Text(TasklyCrypto.DecryptSnapshot(payload, syncKey).ToJsonString(), "application/json");
});

app.Run();

// Seals as the phone does: an ephemeral P-256 key, SHA-256 of the raw ECDH secret as the AES-GCM
// key, the tag after the ciphertext and the pairing id in the associated data.
static string Seal(byte[] key, string publicKey, string pairId)
{
    using var receiver = ECDiffieHellman.Create();
    receiver.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
    using var sender = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    var iv = RandomNumberGenerator.GetBytes(12);
    var combined = new byte[key.Length + 16];
    using var gcm = new AesGcm(SHA256.HashData(sender.DeriveRawSecretAgreement(receiver.PublicKey)), 16);
    gcm.Encrypt(iv, key, combined.AsSpan(0, key.Length), combined.AsSpan(key.Length), Encoding.UTF8.GetBytes("Taskly pairing " + pairId));
    return new JsonObject
    {
        ["senderPublicKey"] = Convert.ToBase64String(sender.ExportSubjectPublicKeyInfo()),
        ["iv"] = Convert.ToBase64String(iv),
        ["ciphertext"] = Convert.ToBase64String(combined)
    }.ToJsonString();
}

record PairingRequest(string ClientName, string ClientPlatform, string PublicKey);

record SnapshotPut(string Payload, long BaseRevision);

sealed class Pairing(string clientName, string clientPlatform, string publicKey)
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Code { get; } = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    public string ClientName { get; } = clientName;
    public string ClientPlatform { get; } = clientPlatform;
    public string PublicKey { get; } = publicKey;
    public JsonObject? Approval { get; set; }
    readonly DateTimeOffset _expiresAt = DateTimeOffset.UtcNow.AddMinutes(5);
    public bool Expired => DateTimeOffset.UtcNow >= _expiresAt;
}

sealed class Device(string name, string platform)
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Name { get; } = name;
    public string Platform { get; } = platform;
    public string Token { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public long LastSeenAt { get; set; }
    public bool Revoked { get; set; }
}
