/*
 * Encrypts a backup archive into a chunked AES-GCM file and restores it. A random per-backup
 * envelope key encrypts the data, and that key is itself sealed with AES-GCM under the 256-bit
 * recovery key. Encrypt writes an 8-byte magic, a length-prefixed JSON header holding the wrapped
 * envelope key and the nonce prefix, then 1 MiB chunks each prefixed by its length and tag, ending
 * with an empty chunk. Decrypt reverses this, authenticating each chunk against a SHA-256 hash of
 * the exact header bytes, its index and its length before writing it. Both write a uniquely named
 * partial file that is moved onto the destination only on success, and both zero key material in
 * finally.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LegalDesk.Core;

/// <summary>Portable authenticated encryption for backup archives. The stored key wrap is not
/// secret by itself; confidentiality comes solely from the 256-bit recovery key and its
/// independent human-recorded copy.</summary>
public static class BackupEncryption
{
    private static readonly byte[] Magic = "NGLDBK02"u8.ToArray();
    /// <summary>
    /// Plaintext chunk size. It is also stored in the header and bound into the key-wrap context,
    /// so a reader with a different value rejects the backup.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// The 10 GiB cap applies to the source length when encrypting and to the running plaintext
    /// total when decrypting.
    /// </summary>
    private const long MaximumArchive = 10L * 1024 * 1024 * 1024;

    /// <summary>
    /// Binary fields are Base64 strings. The serialized bytes are hashed, so decryption must hash
    /// the bytes as read, not a re-serialization.
    /// </summary>
    private sealed record Header(int Version, string BackupId, int ChunkSize, string WrapNonce,
        string WrapTag, string WrappedKey, string NoncePrefix);

    public static string NewRecoveryKey() =>
        GoogleOnboardingClient.Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// 32 bytes encode to 43 unpadded URL-safe Base64 characters. The method maps - and _ back to +
    /// and / and appends one = so the standard decoder yields exactly 32 bytes. Surrounding
    /// whitespace is trimmed, and any other input throws before decoding.
    /// </summary>
    public static byte[] RecoveryKeyBytes(string value)
    {
        if (!Regex.IsMatch(value.Trim(), @"^[A-Za-z0-9_-]{43}$"))
            throw new ArgumentException("Enter the complete 43-character LegalDesk recovery key. A Gmail password or local sign-in password cannot decrypt a backup.");
        return Convert.FromBase64String(value.Trim().Replace('-', '+').Replace('_', '/') + "=");
    }

    /// <summary>
    /// Used as associated data for the key wrap, so a wrapped key copied into a header with another
    /// backup id or chunk size fails to unwrap.
    /// </summary>
    private static byte[] Context(string id) => Encoding.UTF8.GetBytes($"NGLDBK02|{id}|{ChunkSize}");
    /// <summary>
    /// Lays out 40 bytes: the 32-byte header hash, the index little-endian at offset 32, and the
    /// length at 36. Altering the header, swapping chunks or changing a length makes that chunk's
    /// tag fail.
    /// </summary>
    private static byte[] Associated(byte[] header, uint index, int length)
    {
        var data = new byte[40];
        header.CopyTo(data, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(32), index);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(36), length);
        return data;
    }
    /// <summary>
    /// 12-byte GCM nonce made of the random 8-byte prefix then the big-endian chunk index; index 3
    /// ends in 00 00 00 03. Each chunk in one file therefore gets a distinct nonce.
    /// </summary>
    private static byte[] Nonce(byte[] prefix, uint index)
    {
        var nonce = new byte[12]; prefix.CopyTo(nonce, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
        return nonce;
    }
    /// <summary>
    /// ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read becomes
    /// an error here.
    /// </summary>
    private static byte[] Read(BinaryReader reader, int count)
    {
        var data = reader.ReadBytes(count);
        if (data.Length != count) throw new InvalidDataException("Encrypted backup is incomplete.");
        return data;
    }

    public static void Encrypt(string archive, string destination, string recoveryKey,
        CancellationToken cancellation = default)
    {
        var key = RecoveryKeyBytes(recoveryKey);
        // Random key that actually encrypts the chunks; only its wrapped form is stored.
        var envelope = RandomNumberGenerator.GetBytes(32);
        // The random suffix keeps concurrent runs from sharing a partial file, and CreateNew later
        // refuses an existing one.
        string temporary = destination + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            if (File.Exists(destination)) throw new IOException("Choose a new encrypted backup filename.");
            using var source = File.OpenRead(archive);
            if (source.Length > MaximumArchive) throw new InvalidDataException("Backup archive exceeds the supported 10 GiB limit.");
            var backupId = Guid.NewGuid().ToString(); var wrapNonce = RandomNumberGenerator.GetBytes(12);
            var wrapTag = new byte[16]; var wrappedKey = new byte[32]; var noncePrefix = RandomNumberGenerator.GetBytes(8);
            using (var wrapper = new AesGcm(key, 16)) wrapper.Encrypt(wrapNonce, envelope, wrappedKey, wrapTag, Context(backupId));
            var headerBytes = JsonSerializer.SerializeToUtf8Bytes(new Header(2, backupId, ChunkSize, Convert.ToBase64String(wrapNonce),
                Convert.ToBase64String(wrapTag), Convert.ToBase64String(wrappedKey), Convert.ToBase64String(noncePrefix)));
            var headerHash = SHA256.HashData(headerBytes);
            using (var output = new BinaryWriter(new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)))
            using (var payload = new AesGcm(envelope, 16))
            {
                output.Write(Magic); output.Write(headerBytes.Length); output.Write(headerBytes);
                var buffer = new byte[ChunkSize]; uint index = 0; int count;
                // The do-while emits a final zero-length chunk after the last data read. A 2.5 MiB
                // archive gives chunks of 1, 1 and 0.5 MiB at indexes 0–2 plus an empty one at
                // index 3. This authenticated terminator lets Decrypt detect truncation at a chunk
                // boundary.
                do
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Fills the whole buffer unless the stream ends, so only the last data chunk
                    // is short.
                    count = source.ReadAtLeast(buffer, ChunkSize, throwOnEndOfStream: false);
                    var ciphertext = new byte[count];
                    var tag = new byte[16];
                    payload.Encrypt(Nonce(noncePrefix, index), buffer.AsSpan(0, count), ciphertext, tag, Associated(headerHash, index, count));
                    output.Write(count); output.Write(tag); output.Write(ciphertext);
                    CryptographicOperations.ZeroMemory(buffer);
                    // checked makes overflow throw instead of wrapping around and reusing a nonce.
                    index = checked(index + 1);
                } while (count != 0);
                output.Flush();
                ((FileStream)output.BaseStream).Flush(flushToDisk: true);
            }
            // The destination appears only after the data is flushed to disk; if any earlier step
            // throws, finally deletes the partial file.
            File.Move(temporary, destination);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(envelope);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static void Decrypt(string encrypted, string destination, string recoveryKey,
        CancellationToken cancellation = default)
    {
        var key = RecoveryKeyBytes(recoveryKey);
        var envelope = new byte[32];
        string temporary = destination + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            if (File.Exists(destination)) throw new IOException("Choose a new restore staging filename.");
            using var input = new BinaryReader(File.OpenRead(encrypted));
            if (!Read(input, 8).SequenceEqual(Magic)) throw new InvalidDataException("This is not a supported LegalDesk encrypted backup.");
            int headerLength = input.ReadInt32();
            // Bounds the header allocation before reading it; the header Encrypt writes is far
            // smaller.
            if (headerLength is < 1 or > 8192) throw new InvalidDataException("Encrypted backup header is invalid.");
            var headerBytes = Read(input, headerLength);
            var header = JsonSerializer.Deserialize<Header>(headerBytes)
                ?? throw new InvalidDataException("Missing backup header.");
            if (header.Version != 2 || header.ChunkSize != ChunkSize || !Guid.TryParse(header.BackupId, out _))
                throw new InvalidDataException("This backup requires a different application version.");
            var wrapNonce = Convert.FromBase64String(header.WrapNonce); var wrapTag = Convert.FromBase64String(header.WrapTag);
            var wrappedKey = Convert.FromBase64String(header.WrappedKey);
            var noncePrefix = Convert.FromBase64String(header.NoncePrefix);
            if (noncePrefix.Length != 8 || wrapNonce.Length != 12 || wrapTag.Length != 16 || wrappedKey.Length != 32)
                throw new InvalidDataException("Encrypted backup header is invalid.");
            // A wrong recovery key or an altered header fails here with CryptographicException,
            // which is mapped below.
            using (var unwrapper = new AesGcm(key, 16)) unwrapper.Decrypt(wrapNonce, wrappedKey, wrapTag, envelope, Context(header.BackupId));
            var headerHash = SHA256.HashData(headerBytes);
            long plainBytes = 0; uint expectedIndex = 0;
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var payload = new AesGcm(envelope, 16))
            {
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int plaintextLength = input.ReadInt32();
                    // || short-circuits, so only an in-range length is added to the running total;
                    // a negative or oversized length is rejected without being counted.
                    if (plaintextLength is < 0 or > ChunkSize || (plainBytes += plaintextLength) > MaximumArchive)
                        throw new InvalidDataException("Encrypted backup size is invalid.");
                    var tag = Read(input, 16); var ciphertext = Read(input, plaintextLength);
                    var plaintext = new byte[plaintextLength];
                    // The nonce and associated data use the index the reader expects, not one from
                    // the file, so reordered, duplicated or dropped chunks fail authentication.
                    // Plaintext is written only after its chunk passes.
                    payload.Decrypt(Nonce(noncePrefix, expectedIndex), ciphertext, tag, plaintext,
                        Associated(headerHash, expectedIndex, plaintextLength));
                    expectedIndex = checked(expectedIndex + 1);
                    // The empty chunk is the terminator, and any bytes after it are rejected.
                    if (plaintextLength == 0)
                    {
                        if (input.BaseStream.Position != input.BaseStream.Length)
                            throw new InvalidDataException("Encrypted backup contains trailing data.");
                        break;
                    }
                    output.Write(plaintext); CryptographicOperations.ZeroMemory(plaintext);
                }
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, destination);
        }
        catch (CryptographicException)
        {
            // GCM cannot tell a wrong key from altered data, so both cases get one message. The
            // destination is untouched because the partial file is deleted in finally.
            throw new InvalidDataException("The recovery key is incorrect or the encrypted backup was altered. No existing records were changed.");
        }
        catch (EndOfStreamException)
        {
            // ReadInt32 throws EndOfStreamException when the file ends where a chunk length is
            // expected.
            throw new InvalidDataException("Encrypted backup is incomplete. No existing records were changed.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(envelope);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
