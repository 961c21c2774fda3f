namespace LegalDesk.Core;

public sealed record CloudBackupManifest(int Format, int Schema, string FirmId,
    string OwnerSubject, string FirmName, string ApplicationVersion, DateTimeOffset CreatedAt);
/// <summary>
/// The manifest of a cloud backup, paired with its document, client and active case counts.
/// </summary>
public sealed record CloudBackupInspection(CloudBackupManifest Manifest,
    int Documents, int Clients, int Cases);
