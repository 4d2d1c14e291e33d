/*
 * AES-GCM encryption for sync data. A snapshot is encrypted under the sync key into a JSON
 * envelope holding a base64 nonce and base64 ciphertext with the tag appended, and decrypting
 * reverses this. UnsealSyncKey hashes an ECDH shared secret with SHA-256 to get a key-encryption
 * key, then decrypts the sync key with the pairing id bound in as associated data.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Taskly.Windows;

internal static class TasklyCrypto
{
    /// <summary>
    /// Both sides must use exactly these associated-data bytes, or Decrypt throws.
    /// </summary>
    private static readonly byte[] SnapshotAad = Encoding.UTF8.GetBytes("Taskly Connect snapshot v1");

    public static string EncryptSnapshot(JsonObject backup, byte[] key)
    {
        // A fresh random 12-byte nonce per call, since GCM needs a unique nonce for each use of a
        // key.
        var iv = RandomNumberGenerator.GetBytes(12);
        var plaintext = Encoding.UTF8.GetBytes(backup.ToJsonString());
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        // The key must be 16, 24 or 32 bytes or the constructor throws; 16 is the tag size.
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(iv, plaintext, ciphertext, tag, SnapshotAad);
        // The layout is ciphertext followed by the 16-byte tag: a 500-byte plaintext gives 516
        // bytes before base64.
        var combined = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, combined, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, combined, ciphertext.Length, tag.Length);
        return new JsonObject
        {
            ["format"] = "taskly-connect-snapshot-v1",
            ["version"] = 1,
            ["iv"] = Convert.ToBase64String(iv),
            ["ciphertext"] = Convert.ToBase64String(combined),
            ["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }.ToJsonString();
    }

    public static JsonObject DecryptSnapshot(string payload, byte[] key)
    {
        var envelope = JsonNode.Parse(payload)!.AsObject();
        if (envelope["format"]?.GetValue<string>() != "taskly-connect-snapshot-v1")
            throw new InvalidOperationException("Unsupported Taskly snapshot format.");
        var iv = Convert.FromBase64String(envelope["iv"]!.GetValue<string>());
        var combined = Convert.FromBase64String(envelope["ciphertext"]!.GetValue<string>());
        // The last 16 bytes are read back as the tag; input shorter than that throws.
        var ciphertext = combined[..^16];
        var tag = combined[^16..];
        var plaintext = new byte[ciphertext.Length];
        using var gcm = new AesGcm(key, 16);
        // Throws if the key, tag or associated data does not match, so altered data is never
        // returned.
        gcm.Decrypt(iv, ciphertext, tag, plaintext, SnapshotAad);
        return JsonNode.Parse(Encoding.UTF8.GetString(plaintext))!.AsObject();
    }

    public static byte[] UnsealSyncKey(string sealedJson, string pairId, ECDiffieHellman localKey)
    {
        var envelope = JsonNode.Parse(sealedJson)!.AsObject();
        var sender = Convert.FromBase64String(envelope["senderPublicKey"]!.GetValue<string>());
        using var remote = ECDiffieHellman.Create();
        remote.ImportSubjectPublicKeyInfo(sender, out _);
        // The raw shared secret is hashed to 32 bytes, which gives an AES-256 key.
        var shared = localKey.DeriveRawSecretAgreement(remote.PublicKey);
        var kek = SHA256.HashData(shared);
        var iv = Convert.FromBase64String(envelope["iv"]!.GetValue<string>());
        var combined = Convert.FromBase64String(envelope["ciphertext"]!.GetValue<string>());
        var ciphertext = combined[..^16];
        var tag = combined[^16..];
        var syncKey = new byte[ciphertext.Length];
        using var gcm = new AesGcm(kek, 16);
        // Binding the pairing id means an envelope sealed for another pairing fails to decrypt.
        gcm.Decrypt(iv, ciphertext, tag, syncKey, Encoding.UTF8.GetBytes("Taskly pairing " + pairId));
        CryptographicOperations.ZeroMemory(shared);
        CryptographicOperations.ZeroMemory(kek);
        return syncKey;
    }
}
