/*
 * Immutable value records holding office pairing details and host address settings.
 */
namespace LegalDesk.Host;

public sealed record OfficePairing(string Address, string CertificateSha256, string Firm);

public sealed record OfficeHostConfiguration(string Address, int PrefixLength);
