/*
 * Exercises cloud backup at two levels: the store's cloud archive and scheduled-backup token, and
 * the Google Drive provider run against an in-memory Drive that answers HTTP through a stub
 * handler. The provider test flips FakeDrive's switches between calls: PersistAtMost and
 * AfterChunk cut an upload short, Ranges records each chunk sent, and Corrupt damages downloads so
 * the checksum check can be seen to fail. FakeDrive keeps upload sessions and finished files in
 * two dictionaries, so a session begun by one UploadAsync call can be finished by another.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LegalDesk.Core;
using Xunit;

namespace LegalDesk.Tests;

public sealed class CloudArchiveTests
{
    [Fact]
    public async Task CloudArchiveInspectsAndRestoresWithANewOwnerPassword()
    {
        using var ws = new Workspace();
        // RegisterAsync yields a store already signed in as the Primary Owner, so the saves and
        // user creation below need no login.
        var store = await new OnboardingServer(ws).RegisterAsync();
        var caseId = store.Save("cases", null, Records.Case(store.Save("clients", null, Records.Client())));
        store.ImportDocument(caseId, ws.File("vakalatnama.pdf"));
        store.AddUser("clerk", "staff password 1", LocalRole.Staff);
        var archive = ws.NewPath("cloud.zip");
        store.CreateCloudArchive(archive);
        var inspection = store.InspectCloudArchive(archive);
        // One client, one case and one document exist when the archive is made, and inspection
        // reports them without restoring anything.
        Assert.Equal((1, 1, 1), (inspection.Clients, inspection.Cases, inspection.Documents));
        Assert.Equal(("REG-G", "google-subject-1", "1.5.0"), (inspection.Manifest.FirmId, inspection.Manifest.OwnerSubject, inspection.Manifest.ApplicationVersion));
        // A client added after the archive is made must vanish on restore, which the single-client
        // check further down proves.
        store.Save("clients", null, Records.Client("Later Client"));
        // Restoring sets a new owner password, and a five-character one is refused.
        Assert.Throws<ArgumentException>(() => store.RestoreCloudArchive(archive, "short"));
        store.RestoreCloudArchive(archive, "restored password");
        // Restoring signs everyone out, the staff login made before archiving is refused, and the
        // owner signs in with the password given to the restore rather than the one used at
        // registration.
        Assert.Null(store.Current);
        Assert.Throws<InvalidOperationException>(() => store.Login("clerk", "staff password 1"));
        store.Login("owner@example.in", "restored password");
        Assert.Single(store.List("clients"));
        // The restored workspace comes back in Local access mode.
        Assert.Equal(WorkspaceAccessMode.Local, store.GetAccessPolicy().Mode);

        using var other = new Workspace();
        var otherStore = await new OnboardingServer(other, "REG-OTHER").RegisterAsync();
        // A store registered under another firm id can't even inspect the archive, because the
        // manifest's firm or owner doesn't match it.
        Assert.Equal("The backup belongs to a different firm or Primary Owner.", Assert.Throws<InvalidDataException>(() => otherStore.InspectCloudArchive(archive)).Message);
    }

    [Fact]
    public async Task ScheduledBackupRunsAsTheOwnerUntilRevoked()
    {
        using var ws = new Workspace();
        var store = await new OnboardingServer(ws).RegisterAsync();
        // The token is issued while the owner is signed in; after logout, WithScheduledBackupAsync
        // runs its callback as the owner and leaves the store signed out again.
        var token = store.AuthorizeScheduledBackup();
        store.Logout();
        Assert.Equal("owner@example.in", await store.WithScheduledBackupAsync(token, authorized => Task.FromResult(authorized.Current!.Username)));
        Assert.Null(store.Current);
        // A made-up 64-character token is refused with UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => store.WithScheduledBackupAsync(new string('A', 64), _ => Task.FromResult(0)));
        store.Login("owner@example.in", Workspace.OwnerPassword);
        // A backup snapshot carries the signed-in owner as its current user.
        using (var snapshot = store.OpenBackupSnapshot()) Assert.Equal("owner@example.in", snapshot.Current!.Username);
        // Revoking invalidates the token issued earlier.
        store.RevokeScheduledBackup();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => store.WithScheduledBackupAsync(token, _ => Task.FromResult(0)));
    }
}

/// <summary>
/// A small Drive in memory: resumable uploads that may persist only part of a chunk, listing by
/// appProperties, metadata updates, downloads and deletes.
/// </summary>
internal sealed class FakeDrive
{
    /// <summary>
    /// Finished files by id, each with the metadata returned to the provider and the stored bytes.
    /// </summary>
    private readonly Dictionary<string, (JsonObject Meta, byte[] Data)> files = [];
    /// <summary>
    /// Open resumable sessions keyed by upload id: the metadata sent at the start, the total length
    /// announced in X-Upload-Content-Length, and the bytes persisted so far.
    /// </summary>
    private readonly Dictionary<string, (JsonObject Meta, long Size, MemoryStream Data)> sessions = [];
    /// <summary>
    /// Each chunk's Content-Range as "from-to" in arrival order; status queries without a start
    /// offset are not recorded.
    /// </summary>
    public List<string> Ranges { get; } = [];
    /// <summary>
    /// Caps how many bytes of each chunk are kept, so the uploader must resend the rest.
    /// </summary>
    public int PersistAtMost { get; set; } = int.MaxValue;
    /// <summary>
    /// Runs after each chunk is stored, letting a test cancel the upload mid-way.
    /// </summary>
    public Action? AfterChunk { get; set; }
    public bool Corrupt { get; set; }
    public byte[] Content(string id) => files[id].Data;

    /// <summary>
    /// Routes a request by method and URL to one Drive operation, answering 400 for anything else.
    /// </summary>
    public async Task<HttpResponseMessage> Answer(HttpRequestMessage request)
    {
        var uri = request.RequestUri!;
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        // Whatever follows the 16-character "/drive/v3/files/" prefix is the file id; the bare
        // list path has none.
        var id = uri.AbsolutePath.StartsWith("/drive/v3/files/") ? uri.AbsolutePath[16..] : null;
        if (request.Method == HttpMethod.Post && query["uploadType"] == "resumable")
        {
            // Session ids count up from S1, and the Location header hands one back as upload_id,
            // which later PUTs must quote.
            var session = "S" + (sessions.Count + 1);
            sessions[session] = ((JsonObject)JsonNode.Parse(await request.Content!.ReadAsStringAsync())!, long.Parse(request.Headers.GetValues("X-Upload-Content-Length").Single()), new MemoryStream());
            var started = new HttpResponseMessage(HttpStatusCode.OK);
            started.Headers.Location = new Uri("https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&upload_id=" + session);
            return started;
        }
        if (request.Method == HttpMethod.Put && query["upload_id"] is { } upload)
        {
            var (meta, size, data) = sessions[upload];
            var range = request.Content!.Headers.ContentRange!;
            // A PUT with no start offset is a status query: nothing is written and only the
            // progress reply below is built.
            if (range.From is { } from)
            {
                Ranges.Add($"{from}-{range.To}");
                // The uploader must resume exactly where the persisted bytes end; in the test the
                // resumed chunk starts at 1048576 because only 1 MiB of the first 5 MiB chunk was
                // kept.
                Assert.Equal(data.Length, from);
                var bytes = await request.Content.ReadAsByteArrayAsync();
                data.Write(bytes, 0, Math.Min(bytes.Length, PersistAtMost));
                AfterChunk?.Invoke();
            }
            // 308 reports an incomplete upload; the Range header names the last persisted byte, so
            // after 1048576 bytes it reads bytes=0-1048575, and it is left out when nothing has
            // been kept.
            if (data.Length < size)
            {
                var incomplete = new HttpResponseMessage((HttpStatusCode)308);
                if (data.Length > 0) incomplete.Headers.TryAddWithoutValidation("Range", $"bytes=0-{data.Length - 1}");
                return incomplete;
            }
            // Once every announced byte is held, the session becomes a file whose metadata carries
            // a lowercase hex MD5 of the data for the provider to compare against.
            var fileId = "F" + (files.Count + 1);
            var created = new JsonObject { ["id"] = fileId, ["name"] = meta["name"]!.GetValue<string>(), ["size"] = size.ToString(), ["createdTime"] = DateTimeOffset.UtcNow.ToString("O"),
                ["md5Checksum"] = Convert.ToHexString(MD5.HashData(data.ToArray())).ToLowerInvariant(), ["appProperties"] = meta["appProperties"]!.DeepClone() };
            files[fileId] = (created, data.ToArray());
            return StubHandler.Json(created);
        }
        if (request.Method == HttpMethod.Get && uri.AbsolutePath == "/drive/v3/files")
        {
            // Listing filters on the firmTag app property, read as a lowercase hex value from the
            // q parameter, so one firm's backups stay out of another's list.
            var tag = Regex.Match(query["q"]!, "key='firmTag' and value='([0-9a-f]+)'").Groups[1].Value;
            return StubHandler.Json(new { files = files.Values.Select(f => f.Meta).Where(m => m["appProperties"]!["firmTag"]!.GetValue<string>() == tag).ToArray() });
        }
        if (request.Method == HttpMethod.Patch && id is not null)
        {
            // Only the appProperties in the PATCH body are merged into the stored metadata, key by
            // key.
            foreach (var (key, value) in JsonNode.Parse(await request.Content!.ReadAsStringAsync())!["appProperties"]!.AsObject()) files[id].Meta["appProperties"]![key] = value!.DeepClone();
            return StubHandler.Json(files[id].Meta);
        }
        if (request.Method == HttpMethod.Get && id is not null && query["alt"] == "media")
        {
            // A copy is returned so Corrupt flips the first byte of the reply without changing the
            // stored file.
            var data = files[id].Data.ToArray();
            if (Corrupt) data[0] ^= 0xFF;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };
        }
        if (request.Method == HttpMethod.Delete && id is not null) { files.Remove(id); return new HttpResponseMessage(HttpStatusCode.NoContent); }
        return new HttpResponseMessage(HttpStatusCode.BadRequest);
    }
}

public sealed class GoogleDriveProviderTests
{
    [Fact]
    public async Task UploadResumesFromTheReportedRangeThenVerifiesListsAndDownloads()
    {
        using var ws = new Workspace();
        var drive = new FakeDrive { PersistAtMost = 1024 * 1024 };
        // The token callback ignores its arguments and yields the same token each time; all HTTP
        // goes to FakeDrive.
        using var provider = new GoogleDriveBackupProvider((_, _) => Task.FromResult("access-token"), new StubHandler(drive.Answer));
        var encrypted = ws.NewPath("backup.ngldb");
        // 6 MiB plus 123 bytes, 6291579 in total, takes more than one chunk.
        File.WriteAllBytes(encrypted, RandomNumberGenerator.GetBytes(6 * 1024 * 1024 + 123));
        var backupId = Guid.NewGuid().ToString();
        string? session = null;
        using (var interrupted = new CancellationTokenSource())
        {
            // Canceling right after the first chunk, with only 1 MiB of it kept, interrupts the
            // upload after its session has been reported through the callback.
            drive.AfterChunk = interrupted.Cancel;
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => provider.UploadAsync(encrypted, "REG-1", backupId, null, saved => session = saved, interrupted.Token));
        }
        Assert.NotNull(session);
        drive.AfterChunk = null; drive.PersistAtMost = int.MaxValue;
        // Passing the saved session resumes it, and a finished upload reports null to the
        // callback.
        var uploaded = await provider.UploadAsync(encrypted, "REG-1", backupId, session, saved => session = saved);
        Assert.Null(session);
        // Chunks are 5 MiB (5242880 bytes): the first covers 0-5242879, the server keeps 1048576,
        // the resumed upload sends 1048576-6291455, and the last 123 bytes 6291456-6291578
        // complete the 6291579-byte file.
        Assert.Equal(["0-5242879", "1048576-6291455", "6291456-6291578"], drive.Ranges);
        Assert.True(uploaded.Verified);
        Assert.Equal(File.ReadAllBytes(encrypted), drive.Content(uploaded.Id));
        // Listing is per firm id, so a different id sees nothing.
        Assert.Equal(backupId, Assert.Single(await provider.ListAsync("REG-1")).BackupId);
        Assert.Empty(await provider.ListAsync("REG-2"));

        var download = ws.NewPath("download.ngldb");
        await provider.DownloadAsync(uploaded, download);
        Assert.Equal(File.ReadAllBytes(encrypted), File.ReadAllBytes(download));
        drive.Corrupt = true;
        var corrupt = ws.NewPath("corrupt.ngldb");
        // With the first byte flipped the MD5 check fails, and neither the target nor its .partial
        // working file is left behind.
        Assert.Equal("Downloaded backup checksum does not match.", (await Assert.ThrowsAsync<InvalidDataException>(() => provider.DownloadAsync(uploaded, corrupt))).Message);
        Assert.False(File.Exists(corrupt) || File.Exists(corrupt + ".partial"));
        await provider.DeleteAsync(uploaded);
        Assert.Empty(await provider.ListAsync("REG-1"));
    }

    [Fact]
    public void RetentionKeepsTheNewestVerifiedCopy()
    {
        var now = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        DriveBackupFile Backup(string id, int daysAgo, bool verified = true) => new(id, id, now.AddDays(-daysAgo), 10, "", id, "tag", verified);
        // With a 30-day limit, a (40 days) is past the limit but kept as the newest verified copy,
        // b and c expire, and unverified d is not returned.
        Assert.Equal(["b", "c"], GoogleDriveBackupProvider.ExpiredBackups([Backup("a", 40), Backup("b", 50), Backup("c", 60), Backup("d", 70, false)], 30, now).Select(f => f.Id));
        // When a newer verified copy lies within the limit, only copies older than it expire: 31
        // days goes, 20 and 1 stay.
        Assert.Equal(["old"], GoogleDriveBackupProvider.ExpiredBackups([Backup("new", 1), Backup("mid", 20), Backup("old", 31)], 30, now).Select(f => f.Id));
        // A 5-day retention is refused even with no backups.
        Assert.Throws<ArgumentException>(() => GoogleDriveBackupProvider.ExpiredBackups([], 5, now));
    }
}
