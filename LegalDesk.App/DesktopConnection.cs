using LegalDesk.Core;

namespace LegalDesk.App;

/// <summary>
/// The explicit constructor, init properties and Deconstruct reproduce a positional record's shape.
/// The parameter order must stay identical across all three.
/// </summary>
public sealed record DesktopConnection
{
    /// <summary>
    /// Everything except Remote is optional. Strings default to empty and HostPrefixLength defaults
    /// to 24.
    /// </summary>
    public DesktopConnection(bool Remote, string Address = "", string CertificateSha256 = "", WorkspaceAccessPolicy? InitialPolicy = null, string HostAddress = "", int HostPrefixLength = 24, DatabaseConfiguration? Database = null)
    {
        this.Remote = Remote;
        this.Address = Address;
        this.CertificateSha256 = CertificateSha256;
        this.InitialPolicy = InitialPolicy;
        this.HostAddress = HostAddress;
        this.HostPrefixLength = HostPrefixLength;
        this.Database = Database;
    }

    public bool Remote { get; init; }
    public string Address { get; init; }
    public string CertificateSha256 { get; init; }
    public WorkspaceAccessPolicy? InitialPolicy { get; init; }
    public string HostAddress { get; init; }
    public int HostPrefixLength { get; init; }
    public DatabaseConfiguration? Database { get; init; }

    public void Deconstruct(out bool Remote, out string Address, out string CertificateSha256, out WorkspaceAccessPolicy? InitialPolicy, out string HostAddress, out int HostPrefixLength, out DatabaseConfiguration? Database)
    {
        Remote = this.Remote;
        Address = this.Address;
        CertificateSha256 = this.CertificateSha256;
        InitialPolicy = this.InitialPolicy;
        HostAddress = this.HostAddress;
        HostPrefixLength = this.HostPrefixLength;
        Database = this.Database;
    }
}
