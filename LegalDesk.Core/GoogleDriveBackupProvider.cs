/*
 * Keeps one firm's encrypted backups in the Google Drive app-data folder: it lists them, uploads
 * with resumable sessions, checks checksums, downloads, deletes, and picks the backups that are
 * past retention. Every network call goes through Send, which adds a bearer token from the
 * caller's delegate, retries transient failures with growing delays and turns other failures into
 * IOException messages. An upload first looks in the catalog for the same backup id, then starts
 * or probes a resumable session and pushes 5 MiB chunks. Only after comparing size and MD5 with
 * the local file does it set the "verified" app property to "1". The session address goes to a
 * caller callback so a later call can resume it, and is cleared once the upload finishes or
 * expires.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LegalDesk.Core;

public sealed class GoogleDriveBackupProvider:IDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// The bool argument is true only on a request's second attempt, which follows a 401 or another
    /// retried failure on the first attempt.
    /// </summary>
    private readonly Func<bool,CancellationToken,Task<string>> token;
    /// <summary>
    /// BackupFile expects id, name, createdTime and size in every row it parses, so each request
    /// for file metadata asks for this set.
    /// </summary>
    private const string Fields="id,name,size,createdTime,md5Checksum,appProperties";

    public GoogleDriveBackupProvider(Func<bool,CancellationToken,Task<string>> accessToken,HttpMessageHandler? handler=null)
    {
        token=accessToken;
        // Redirects are disabled so a 308 from a resumable upload comes back to Send instead of
        // being followed. Dispose also releases this handler, including one the caller supplied.
        http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(2)};
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 firm id, always 64 characters. It is stored and queried
    /// in place of the firm id, and being hex it needs no quote escaping in the list query.
    /// </summary>
    public static string FirmTag(string firmId)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(firmId))).ToLowerInvariant();

    /// <summary>
    /// The factory builds a new request on each attempt because an HttpRequestMessage cannot be
    /// sent twice. There are at most five attempts, numbered 0 to 4. A network exception on attempt
    /// 4 is not caught, so it propagates.
    /// </summary>
    private async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> create,CancellationToken cancellation,bool resumable=false)
    {
        for(int attempt=0;;attempt++)
        {
            using var request=create();
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",await token(attempt==1,cancellation));
            HttpResponseMessage response;
            try{response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation);}
            catch(HttpRequestException) when(attempt<4)
            {
                // Delays grow from 1 s on attempt 0 to 8 s on attempt 3.
                await Task.Delay(TimeSpan.FromSeconds(1<<attempt),cancellation);
                continue;
            }
            // For resumable calls, 308 means a chunk was accepted but the upload is incomplete,
            // and 404 or 410 means the session is gone. These go back to the caller to handle.
            if(response.IsSuccessStatusCode||(resumable&&response.StatusCode is HttpStatusCode.PermanentRedirect or HttpStatusCode.NotFound or HttpStatusCode.Gone))return response;
            // && binds tighter than ||, so a 401 is retried only after attempt 0, while 429 and
            // 5xx are retried until attempt 4.
            if(response.StatusCode==HttpStatusCode.Unauthorized&&attempt==0||(response.StatusCode is HttpStatusCode.TooManyRequests||(int)response.StatusCode>=500)&&attempt<4)
            {
                response.Dispose();
                await Task.Delay(TimeSpan.FromSeconds(1<<attempt),cancellation);
                continue;
            }
            var status=response.StatusCode;
            response.Dispose();
            var message=status switch
            {
                HttpStatusCode.Unauthorized=>"Google Drive authorization expired or was revoked. Reconnect Drive.",
                HttpStatusCode.Forbidden=>"Google Drive denied access. Check account permissions, Workspace policy and storage quota.",
                HttpStatusCode.NotFound or HttpStatusCode.Gone=>"The Drive backup or resumable upload no longer exists. Retry with a new upload.",
                _=>$"Google Drive request failed (HTTP {(int)status}). Retry later."
            };
            throw new IOException(message);
        }
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response,CancellationToken cancellation)
    {
        // With no Content-Length header, ContentLength is null and the comparison is false, so
        // parsing goes ahead.
        if(response.Content.Headers.ContentLength>1048576)throw new InvalidDataException("Drive metadata response is too large.");
        using var document=await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellation),cancellationToken:cancellation);
        // Cloning lets the element outlive the disposed document.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Missing appProperties or keys become empty strings, and Verified is true only for the exact
    /// value "1". Drive sends size as a JSON string, so it is parsed with the invariant culture.
    /// </summary>
    private static DriveBackupFile BackupFile(JsonElement row)
    {
        var properties=row.TryGetProperty("appProperties",out var value)?value:default;
        string Property(string name)=>properties.ValueKind==JsonValueKind.Object&&properties.TryGetProperty(name,out var item)?item.GetString()??"":"";
        return new(row.GetProperty("id").GetString()!,row.GetProperty("name").GetString()!,row.GetProperty("createdTime").GetDateTimeOffset(),long.Parse(row.GetProperty("size").GetString()!,CultureInfo.InvariantCulture),row.GetProperty("md5Checksum").GetString()??"",Property("backupId"),Property("firmTag"),Property("verified")=="1");
    }

    private static string Id(string value)
    {
        // Only letters, digits, '_' and '-' are allowed, so the value can go into a URL path
        // without escaping.
        if(!Regex.IsMatch(value,"^[A-Za-z0-9_-]{1,200}$"))throw new InvalidDataException("Invalid Drive backup reference.");
        return value;
    }

    public async Task<IReadOnlyList<DriveBackupFile>> ListAsync(string firmId,CancellationToken cancellation=default)
    {
        // The filters keep untrashed files tagged with this provider's kind and the firm's tag.
        var query="trashed=false and appProperties has { key='kind' and value='legaldesk-encrypted-v2' } and appProperties has { key='firmTag' and value='"+FirmTag(firmId)+"' }";
        var fields="nextPageToken,files("+Fields+")";
        var files=new List<DriveBackupFile>();
        string? page=null;
        // At most 100 pages of 100 files, so 10,000 entries; a catalog needing more pages throws.
        for(int i=0;i<100;i++)
        {
            var url="https://www.googleapis.com/drive/v3/files?spaces=appDataFolder&pageSize=100&fields="+Uri.EscapeDataString(fields)+"&q="+Uri.EscapeDataString(query)+(page==null?"":"&pageToken="+Uri.EscapeDataString(page));
            using var response=await Send(()=>new HttpRequestMessage(HttpMethod.Get,url),cancellation);
            var document=await Json(response,cancellation);
            foreach(var row in document.GetProperty("files").EnumerateArray())
                if(row.TryGetProperty("size",out _)&&row.TryGetProperty("md5Checksum",out _))files.Add(BackupFile(row));
            page=document.TryGetProperty("nextPageToken",out var next)?next.GetString():null;
            // The result is returned newest first.
            if(page==null)return files.OrderByDescending(file=>file.CreatedAt).ToArray();
        }
        throw new IOException("Drive backup catalog is too large. Contact support before pruning files.");
    }

    public async Task<DriveBackupFile> UploadAsync(string encrypted,string firmId,string backupId,string? previousSession,Action<string?> saveSession,CancellationToken cancellation=default)
    {
        if(!Guid.TryParse(backupId,out _))throw new ArgumentException("Invalid backup identifier.");
        long size=new FileInfo(encrypted).Length;
        // The limit is 11 GiB (11 × 1024³ bytes).
        if(size>11811160064)throw new InvalidDataException("Encrypted backup exceeds the supported upload limit.");
        var existing=(await ListAsync(firmId,cancellation)).FirstOrDefault(file=>file.BackupId==backupId);
        // A catalog entry with this backup id and the same size is only verified and marked,
        // without uploading again. If the size differs, a new upload starts.
        if(existing!=null&&existing.Size==size)return await VerifyAndMark(existing,encrypted,cancellation);
        string? session=previousSession;
        long offset=0;
        if(session==null)
        {
            // The session is opened with verified "0" and the total length declared. Its address
            // is checked and saved before any bytes are sent.
            using var start=await Send(()=>{var request=new HttpRequestMessage(HttpMethod.Post,"https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&fields="+Uri.EscapeDataString(Fields));
                request.Content=JsonContent.Create(new{name="NGLD_"+backupId+".ngldb",parents=new[]{"appDataFolder"},appProperties=new{kind="legaldesk-encrypted-v2",firmTag=FirmTag(firmId),backupId=backupId,verified="0"}});
                request.Headers.Add("X-Upload-Content-Type","application/octet-stream");
                request.Headers.Add("X-Upload-Content-Length",size.ToString(CultureInfo.InvariantCulture));return request;},cancellation);
            session=start.Headers.Location?.AbsoluteUri??throw new InvalidDataException("Drive did not provide a resumable upload address.");ValidateSession(session);saveSession(session);
        }
        else
        {
            ValidateSession(session);
            using var probe=await Send(()=>{var request=new HttpRequestMessage(HttpMethod.Put,session){Content=new ByteArrayContent([])};request.Content.Headers.TryAddWithoutValidation("Content-Range","bytes */"+size);return request;},cancellation,true);
            if(probe.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone){saveSession(null);return await UploadAsync(encrypted,firmId,backupId,null,saveSession,cancellation);}
            if(probe.IsSuccessStatusCode)
            {
                var uploaded=BackupFile(await Json(probe,cancellation));saveSession(null);return await VerifyAndMark(uploaded,encrypted,cancellation);
            }
            offset=Offset(probe);
        }
        using var input=File.OpenRead(encrypted);
        // Each chunk is at most 5 MiB.
        var buffer=new byte[5242880];
        while(offset<size)
        {
            cancellation.ThrowIfCancellationRequested();
            // The file is repositioned to where Drive says its data ends, which can be earlier
            // than what was sent. Those bytes are then re-read.
            input.Position=offset;
            int length=input.ReadAtLeast(buffer,(int)Math.Min(buffer.Length,size-offset),true);
            // Example: with first 0, length 5242880 and size 12000000, the header is "bytes
            // 0-5242879/12000000".
            long first=offset;
            using var response=await Send(()=>{var request=new HttpRequestMessage(HttpMethod.Put,session){Content=new ByteArrayContent(buffer,0,length)};
                request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
                request.Content.Headers.ContentRange=new ContentRangeHeaderValue(first,first+length-1,size);return request;},cancellation,true);
            if(response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone){saveSession(null);throw new IOException("The resumable upload expired. Retry Backup Now to start a fresh upload of the preserved encrypted snapshot.");}
            if(response.IsSuccessStatusCode)
            {
                var uploaded=BackupFile(await Json(response,cancellation));saveSession(null);return await VerifyAndMark(uploaded,encrypted,cancellation);
            }
            offset=Offset(response);
            // Each chunk must move the offset forward and not past size. Otherwise the saved
            // session stays so a later call can resume it.
            if(offset<=first||offset>size)throw new IOException("Drive reported an invalid upload position. Resume the backup from its saved state.");
        }
        // Reached when offset equals size but no chunk got a 2xx reply.
        throw new IOException("Drive did not confirm upload completion.");
    }

    private static void ValidateSession(string value)
    {
        // Restored sessions come from the caller and every request carries the bearer token, so
        // only HTTPS Drive upload paths on the default port are accepted.
        if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.Host!="www.googleapis.com"||!uri.IsDefaultPort||!uri.AbsolutePath.StartsWith("/upload/drive/",StringComparison.Ordinal))
            throw new InvalidDataException("Untrusted Drive upload address.");
    }

    private static long Offset(HttpResponseMessage response)
    {
        // No Range header means Drive holds nothing yet. "bytes=0-5242879" gives offset 5242880.
        if(!response.Headers.TryGetValues("Range",out var values))return 0;
        var match=Regex.Match(values.Single(),"^bytes=0-([0-9]+)$");
        if(!match.Success)throw new IOException("Invalid Drive upload range.");
        return long.Parse(match.Groups[1].Value,CultureInfo.InvariantCulture)+1;
    }

    private async Task<DriveBackupFile> VerifyAndMark(DriveBackupFile file,string encrypted,CancellationToken cancellation)
    {
        using var stream=File.OpenRead(encrypted);
        var md5=Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
        // A mismatch throws before the PATCH, so the file stays at verified "0".
        if(file.Size!=stream.Length||!string.Equals(file.Md5,md5,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Drive upload checksum or size did not match. Backup is not marked verified.");
        // The PATCH response gives the metadata that is returned, with Verified now true.
        using var update=await Send(()=>new HttpRequestMessage(HttpMethod.Patch,"https://www.googleapis.com/drive/v3/files/"+Id(file.Id)+"?fields="+Uri.EscapeDataString(Fields)){Content=JsonContent.Create(new{appProperties=new{verified="1"}})},cancellation);
        return BackupFile(await Json(update,cancellation));
    }

    public async Task DownloadAsync(DriveBackupFile file,string destination,CancellationToken cancellation=default)
    {
        // Downloads go to a ".partial" file made with CreateNew and move into place only after
        // their size and MD5 match the catalog. The finally block removes the partial file after
        // any failure.
        if(file.Size>11811160064||File.Exists(destination))throw new IOException("Backup is too large or the download filename already exists.");
        string temporary=destination+".partial";
        try
        {
            using(var response=await Send(()=>new HttpRequestMessage(HttpMethod.Get,"https://www.googleapis.com/drive/v3/files/"+Id(file.Id)+"?alt=media"),cancellation))
            using(var input=await response.Content.ReadAsStreamAsync(cancellation))
            using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                var buffer=new byte[1048576];long total=0;int length;
                while((length=await input.ReadAsync(buffer,cancellation))>0)
                {
                    total+=length;
                    // Stops as soon as the stream passes the catalog size, instead of writing
                    // everything and failing later.
                    if(total>file.Size)throw new InvalidDataException("Drive download is larger than its verified catalog entry.");
                    await output.WriteAsync(buffer.AsMemory(0,length),cancellation);
                }
            }
            using(var check=File.OpenRead(temporary))
                if(check.Length!=file.Size||!string.Equals(Convert.ToHexString(MD5.HashData(check)),file.Md5,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Downloaded backup checksum does not match.");
            File.Move(temporary,destination);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }

    public async Task DeleteAsync(DriveBackupFile file,CancellationToken cancellation=default)
    {
        // Success is any response Send returns, which is then disposed. Failures throw from Send.
        using var response=await Send(()=>new HttpRequestMessage(HttpMethod.Delete,"https://www.googleapis.com/drive/v3/files/"+Id(file.Id)),cancellation);
    }

    public static IReadOnlyList<DriveBackupFile> ExpiredBackups(IEnumerable<DriveBackupFile> files,int retentionDays,DateTimeOffset now)
    {
        if(retentionDays<7||retentionDays>90)throw new ArgumentException("Choose a retention period between 7 and 90 days.");
        // Only verified backups count, and the newest is always kept, however old. With a 30-day
        // retention and verified backups aged 40, 35 and 10 days, the 10-day one is skipped and
        // the other two are returned. A single verified backup aged 100 days gives an empty
        // result.
        return files.Where(file=>file.Verified).OrderByDescending(file=>file.CreatedAt).ToArray().Skip(1).Where(file=>file.CreatedAt<now.AddDays(-retentionDays)).ToArray();
    }

    public void Dispose()=>http.Dispose();
}
