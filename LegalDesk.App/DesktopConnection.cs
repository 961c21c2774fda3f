/*
 * Holds desktop connection settings: the Remote flag, address, certificate hash, host prefix,
 * policy and database.
 */
using LegalDesk.Core;

namespace LegalDesk.App;

public sealed record DesktopConnection(bool Remote, string Address = "", string CertificateSha256 = "", WorkspaceAccessPolicy? InitialPolicy = null, string HostAddress = "", int HostPrefixLength = 24, DatabaseConfiguration? Database = null);
