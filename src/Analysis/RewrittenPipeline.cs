using System.Collections.Generic;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis;

/// <summary>
/// The output of <see cref="PipelineRewriter"/>: the rewritten stages together with the resources the
/// pipeline reads.
/// </summary>
public sealed class RewrittenPipeline
{
    /// <summary>
    /// Both lists are stored as given; the constructor is internal, so only code in this assembly
    /// builds a result.
    /// </summary>
    internal RewrittenPipeline(IReadOnlyList<BsonDocument> stages, IReadOnlyList<ResourceKey> resources)
    {
        this.Stages = stages;
        this.ResourcesRead = resources;
    }

    /// <summary>
    /// The rewritten pipeline stages.
    /// </summary>
    public IReadOnlyList<BsonDocument> Stages { get; }

    /// <summary>Resources the pipeline reads.</summary>
    public IReadOnlyList<ResourceKey> ResourcesRead { get; }
}
