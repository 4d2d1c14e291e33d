/*
 * Unit tests for TasklyCrypto. They cover a snapshot round trip under one key, refusal of a wrong
 * key or a changed format field, and unsealing a sync key sealed as the phone does. SealAsThePhone
 * builds the sealed form itself: ECDH between a fresh P-256 sender key and the device key, SHA-256
 * of the raw secret as the AES-GCM key, and a 12-byte IV. It appends a 16-byte tag to the
 * ciphertext and uses "Taskly pairing " plus the pairing id as associated data, all in base64 JSON
 * fields.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Taskly.Windows.Tests;

public class TasklyCryptoTests
{
    static readonly JsonObject Backup = JsonNode.Parse("""{"format": "taskly-backup", "tasks": [{"id": "t1", "title": "Buy milk"}]}""")!.AsObject();

    [Fact]
    public void EncryptedSnapshotDecryptsToTheBackup()
    {
        var key = RandomNumberGenerator.GetBytes(32);

        var payload = TasklyCrypto.EncryptSnapshot(Backup, key);

        // The title must not appear in plain text anywhere in the payload.
        Assert.DoesNotContain("Buy milk", payload);
        Assert.True(JsonNode.DeepEquals(Backup, TasklyCrypto.DecryptSnapshot(payload, key)));
    }

    [Fact]
    public void WrongKeyAndUnknownFormatAreRefused()
    {
        var payload = TasklyCrypto.EncryptSnapshot(Backup, RandomNumberGenerator.GetBytes(32));
        var otherFormat = JsonNode.Parse(payload)!.AsObject();
        // The decrypt below uses a random key yet expects exactly InvalidOperationException rather
        // than a CryptographicException, so the format field must be checked before any
        // decryption.
        otherFormat["format"] = "taskly-connect-snapshot-v2";

        Assert.ThrowsAny<CryptographicException>(() => TasklyCrypto.DecryptSnapshot(payload, RandomNumberGenerator.GetBytes(32)));
        Assert.Throws<InvalidOperationException>(() => TasklyCrypto.DecryptSnapshot(otherFormat.ToJsonString(), RandomNumberGenerator.GetBytes(32)));
    }

    [Fact]
    public void UnsealSyncKeyOpensAKeySealedForItsPairingOnly()
    {
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var syncKey = RandomNumberGenerator.GetBytes(32);
        var sealedKey = SealAsThePhone(syncKey, device, "pair-1");

        Assert.Equal(syncKey, TasklyCrypto.UnsealSyncKey(sealedKey, "pair-1", device));
        // A different pairing id changes the associated data, so the GCM tag check fails.
        Assert.ThrowsAny<CryptographicException>(() => TasklyCrypto.UnsealSyncKey(sealedKey, "pair-2", device));
    }

    static string SealAsThePhone(byte[] syncKey, ECDiffieHellman receiver, string pairId)
    {
        using var sender = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var iv = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[syncKey.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(SHA256.HashData(sender.DeriveRawSecretAgreement(receiver.PublicKey)), 16);
        gcm.Encrypt(iv, syncKey, ciphertext, tag, Encoding.UTF8.GetBytes("Taskly pairing " + pairId));
        return new JsonObject
        {
            ["senderPublicKey"] = Convert.ToBase64String(sender.ExportSubjectPublicKeyInfo()),
            ["iv"] = Convert.ToBase64String(iv),
            ["ciphertext"] = Convert.ToBase64String([.. ciphertext, .. tag])
        }.ToJsonString();
    }
}
