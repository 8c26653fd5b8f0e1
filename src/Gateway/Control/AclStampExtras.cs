namespace ObvaRen.Data.Authorization.Gateway.Control;

using System.Collections.Generic;

/// <summary>
/// Additions appended to the DEFAULT ACL of one write. These are for
/// identities that are not in the actor's token or need direct grants.
/// </summary>
public sealed class AclStampExtras
{
    public IEnumerable<string>? ExtraRolesAllowedToRead { get; set; }
    public IEnumerable<string>? ExtraRolesAllowedToUpdate { get; set; }
    public IEnumerable<string>? ExtraRolesAllowedToDelete { get; set; }
    public IEnumerable<string>? ExtraIdsAllowedToRead { get; set; }
    public IEnumerable<string>? ExtraIdsAllowedToUpdate { get; set; }
    public IEnumerable<string>? ExtraIdsAllowedToDelete { get; set; }

    /// <summary>
    /// Person ids to resolve to user ids in addition to the document's own persons; only consulted
    /// through the resolver.
    /// </summary>
    public IEnumerable<string>? AdditionalPersonIds { get; set; }

    /// <summary>
    /// Grants UPDATE to users resolved from AdditionalPersonIds for this write.
    /// </summary>
    public bool AdditionalPersonsCanUpdate { get; set; }
}
