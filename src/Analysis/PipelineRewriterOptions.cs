using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis;

/// <summary>
/// Configuration for <see cref="PipelineRewriter"/>.
/// </summary>
public sealed class PipelineRewriterOptions
{
    /// <summary>
    /// Whether output stages (<c>$merge</c>/<c>$out</c>) are allowed. Default <b>false</b>.
    /// </summary>
    public bool AllowOutputStages { get; set; }

    /// <summary>
    /// Authorizer consulted for output stages.
    /// </summary>
    public IOutputStageAuthorizer? OutputStageAuthorizer { get; set; }

    /// <summary>
    /// How <c>$lookup</c> joins into other collections are treated.
    /// </summary>
    public LookupJoinMode JoinMode { get; set; }

    /// <summary>
    /// Restricts the rewritten pipeline to fields the caller may read. Default <c>true</c>.
    /// </summary>
    public bool RestrictToReadableFields { get; set; } = true;

    /// <summary>Maximum nesting depth. Default 8.</summary>
    public int MaxDepth { get; set; } = 8;
}
