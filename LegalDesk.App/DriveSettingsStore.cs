/*
 * Stores the Google Drive backup settings as JSON, encrypted with Windows DPAPI for the current
 * user, in a folder named after the data directory. Load decrypts the file, or returns defaults if
 * there is no file. Save encrypts the settings and writes them through a uniquely named temporary
 * file. ImportClient reads a Desktop OAuth client file, checks the client ID, and saves it only
 * while no refresh token is stored.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LegalDesk.App;
public sealed record PendingDriveUpload(string Archive, string BackupId, string? Session);
public sealed record DriveSettings(
 string ClientId = "", string ClientSecret = "", string AccessToken = "", string RefreshToken = "",
 DateTimeOffset ExpiresAt = default, string Subject = "", string Email = "", string RecoveryKey = "", bool Enabled = false,
 int FrequencyHours = 24, int RetentionDays = 30, PendingDriveUpload? Pending = null);

public sealed class DriveSettingsStore
{
 private readonly string path;
 public string DirectoryPath { get; }
 public DriveSettingsStore(string dataDirectory)
 {
  // The folder sits beside the data directory, not inside it: "C:\Data" becomes "C:\Data.cloud".
  DirectoryPath = dataDirectory + ".cloud";
  Directory.CreateDirectory(DirectoryPath);
  path = Path.Combine(DirectoryPath, "configuration.dpapi");
 }
 public DriveSettings Load()
 {
  if (!File.Exists(path)) return new();
  // The size is checked before reading, so a file over 1 MiB is never loaded into memory.
  if (new FileInfo(path).Length > 1_048_576) throw new InvalidDataException("Drive configuration is too large.");
  try { return JsonSerializer.Deserialize<DriveSettings>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException("Drive configuration is unavailable."); }
  catch(CryptographicException) { throw new InvalidDataException("Drive settings belong to a different Windows account or were damaged. Reconnect Drive on this Windows account; do not delete existing encrypted backups."); }
 }
 public void Save(DriveSettings settings)
 {
  byte[] protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(settings), null, DataProtectionScope.CurrentUser);
  string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
  try
  {
   File.WriteAllBytes(temporary, protectedBytes);
   // The file is replaced by a move, so it holds either the whole old content or the whole new
   // content. The finally block removes the temporary file if the write or the move fails.
   File.Move(temporary, path, overwrite:true);
  }
  finally { if(File.Exists(temporary)) File.Delete(temporary); }
 }
 public void ImportClient(string file)
 {
  if (new FileInfo(file).Length > 64_000) throw new InvalidDataException("OAuth client file is too large.");
  using var doc = JsonDocument.Parse(File.ReadAllText(file));
  if (!doc.RootElement.TryGetProperty("installed", out var installed)) throw new ArgumentException("Import a Google OAuth client of type Desktop app, not a Web application client.");
  string id = installed.GetProperty("client_id").GetString() ?? "";
  if (!Regex.IsMatch(id, "^[0-9]+-[A-Za-z0-9_-]+\\.apps\\.googleusercontent\\.com$")) throw new ArgumentException("Invalid Google Desktop OAuth client ID.");
  DriveSettings existing = Load();
  if (existing.RefreshToken.Length > 0) throw new InvalidOperationException("Disconnect Drive before changing the OAuth client. Keep the same Google Cloud project to retain access to existing app-data backups.");
  // A pending upload is kept but its Session is cleared. A missing client_secret is saved as an
  // empty string.
  Save(existing with { ClientId = id,
   ClientSecret = installed.TryGetProperty("client_secret", out var secret) ? secret.GetString() ?? "" : "",
   Pending = existing.Pending is null ? null : existing.Pending with { Session = null } });
 }
}
