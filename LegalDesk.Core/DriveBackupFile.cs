namespace LegalDesk.Core;

/// <summary>A backup file seen in Google Drive, used for listing and retention.</summary>
/// <param name="Md5">Drive's md5Checksum, computed server-side; useful for checking integrity.</param>
/// <param name="BackupId">The id that the file name carries after its prefix.</param>
/// <param name="FirmTag">The firm's tag on the file.</param>
/// <param name="Verified">Whether "Verify selected backup" has passed for this backup.</param>
public sealed record DriveBackupFile(
    string Id,
    string Name,
    DateTimeOffset CreatedAt,
    long Size,
    string Md5,
    string BackupId,
    string FirmTag,
    bool Verified);
