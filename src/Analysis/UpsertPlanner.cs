using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRen.Data.Authorization.Analysis;

/// <summary>The upsert operation failed with duplicate-key conflict and was aborted.</summary>
public sealed class UpsertConflictException : Exception
{
	public UpsertConflictException(Exception inner)
		: base("The upsert conflicted with a concurrent or inaccessible record. Nothing was written.", inner) { }
}

/// <summary>Options for upsert planning.</summary>
public sealed class UpsertPlannerOptions
{
	/// <summary>Trusted values to set on insert.</summary>
	public BsonDocument? TrustedSetOnInsert { get; set; }

	/// <summary>The filter options to analyze.</summary>
	public FilterAnalyzerOptions? Filter { get; set; }

	/// <summary>The update options to analyze.</summary>
	public UpdateAnalyzerOptions? Update { get; set; }

	/// <summary>Fields that form unique keys.</summary>
	public IReadOnlyList<string> UniqueKeyFields { get; set; } = new[] { "_id" };
}

/// <summary>
/// An analyzed upsert: filter, update, and effective Create touches.
/// </summary>
public sealed class UpsertPlan
{
	internal UpsertPlan(BsonDocument filter, BsonDocument update,
		IReadOnlyList<BsonDocument> arrayFilters, IReadOnlyList<string> keys, FieldTouchSet touches)
	{
		Filter = filter;
		Update = update;
		ArrayFilters = arrayFilters;
		UniqueKeyFields = keys;
		Touches = touches;
	}

	/// <summary>Gets the enforceable filter.</summary>
	public BsonDocument Filter { get; }

	/// <summary>Gets the enforceable update.</summary>
	public BsonDocument Update { get; }

	/// <summary>Gets the enforceable array filters.</summary>
	public IReadOnlyList<BsonDocument> ArrayFilters { get; }

	/// <summary>Gets the unique key fields.</summary>
	public IReadOnlyList<string> UniqueKeyFields { get; }

	/// <summary>Gets the touches to enforce Create.</summary>
	public FieldTouchSet Touches { get; }

	/// <summary>Gets whether this operation is an upsert.</summary>
	public bool IsUpsert => true;

	/// <summary>Executes the planned upsert.</summary>
	/// <param name="collection">The mongo collection.</param>
	/// <param name="session">Optional session.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <exception cref="ArgumentNullException">If collection is null.</exception>
	/// <exception cref="UpsertConflictException">If duplicate-key conflict.</exception>
	public async Task<UpdateResult> ExecuteAsync(
		IMongoCollection<BsonDocument> collection,
		IClientSessionHandle? session = null,
		CancellationToken cancellationToken = default)
	{
		if (collection == null) throw new ArgumentNullException(nameof(collection));
		// IsUpsert is always set here, matching the plan's fixed IsUpsert.
		var options = new UpdateOptions { IsUpsert = true };
		// Array filters are passed only when present, so an empty list is never sent.
		if (ArrayFilters != null && ArrayFilters.Count > 0)
		{
			options.ArrayFilters = ArrayFilters.Select(f => (ArrayFilterDefinition)new BsonDocumentArrayFilterDefinition<BsonDocument>(f)).ToList();
		}

		try
		{
			// Implicit conversions wrap the BsonDocuments as driver filter and update definitions.
			FilterDefinition<BsonDocument> filter = Filter;
			UpdateDefinition<BsonDocument> update = Update;
			return session == null
				? await collection.UpdateOneAsync(filter, update, options, cancellationToken).ConfigureAwait(false)
				: await collection.UpdateOneAsync(session, filter, update, options, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (UpsertPlanner.IsDuplicateKey(ex))
		{
			// The original exception is kept as the inner exception; the message states that
			// nothing was written.
			throw new UpsertConflictException(ex);
		}
	}
}
