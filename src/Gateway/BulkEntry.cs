using MongoDB.Bson;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// One item's bookkeeping in a bulk write.
/// </summary>
internal sealed class BulkEntry
{
    /// <summary>The item's result.</summary>
    public BulkItemResult Result = null!;

    public BulkItemKind Kind;

    /// <summary>
    /// The filter this item was approved under is supposed to select exactly one row.
    /// </summary>
    public bool ExpectsSingleRow;

    /// <summary>
    /// Matched rows must be checked before the item is written.
    /// </summary>
    public bool NeedsPrecheck;

    /// <summary>
    /// Only the Many kinds count; single-item updates and deletes report false.
    /// </summary>
    public bool IsMany => Kind is BulkItemKind.UpdateMany or BulkItemKind.DeleteMany;
}
