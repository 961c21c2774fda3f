namespace LegalDesk.Core;

/// <summary>Um arquivo de backup visto no Google Drive — usado pra listagem e retenção.</summary>
/// <param name="Md5">md5Checksum do Drive — Drive calcula server-side, útil pra verificar integridade.</param>
/// <param name="BackupId">Prefixo no nome do arquivo.</param>
/// <param name="FirmTag">TAG da firma no nome do arquivo.</param>
/// <param name="Verified">Resultado do "Testar arquivo" desse backup.</param>
public sealed record DriveBackupFile(
    string Id,
    string Name,
    DateTimeOffset CreatedAt,
    long Size,
    string Md5,
    string BackupId,
    string FirmTag,
    bool Verified);
