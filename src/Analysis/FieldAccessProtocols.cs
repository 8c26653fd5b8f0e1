using System.Collections.Generic;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis;

public enum BulkMode
{
    AllOrNothing,
    PartialByRow,
}

public enum BulkOutcome
{
    Executed,
    NoMatch,
    Denied,
    NoOp,
}

/// <summary>
/// Field-level analysis of filters and updates. A filter references fields that
/// must be readable; an update references fields that must be writable. Surfacing
/// these as field+action pairs is what lets the caller grant exactly the fields the
/// operation touches, without the library having to know anything about roles.
/// </summary>
public interface IFieldAuthorizer
{
    /// <summary>
    /// Returns per-path decisions rather than one verdict, so a caller can see exactly which
    /// touched fields were refused.
    /// </summary>
    FieldDecisions Authorize(DataAction action, IEnumerable<FieldPath> paths);

    /// <summary>
    /// Every leaf path the current principal is granted for <paramref name="action"/>.
    /// Used to project reads down to authorized fields.
    /// </summary>
    IReadOnlyCollection<FieldPath> GrantedLeafPaths(DataAction action);
}

public interface IOutputStageAuthorizer
{
    /// <summary>
    /// Checked per output stage against the resource the pipeline reads from, so writing results
    /// elsewhere needs its own authorization.
    /// </summary>
    void AuthorizeOutput(string stageName, BsonValue stageSpec, ResolvedResource source);
}

public interface IResourceResolver
{
    /// <summary>
    /// A false result means the collection name is not a known resource; callers must not treat it
    /// as unrestricted.
    /// </summary>
    bool TryResolve(string collectionName, out ResolvedResource resource);
}

public enum LookupJoinMode
{
    QueryEquivalent,
    StrictEquality,
}

public enum TouchScope
{
    Exact,
    Subtree,
    Shape,
}
