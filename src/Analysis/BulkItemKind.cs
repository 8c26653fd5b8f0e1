/*
 * Lists the six kinds of bulk-write item: insert, single-document replace, and single- or
 * multi-document update and delete.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Analysis;

/// <summary>Bulk-write item category.</summary>
public enum BulkItemKind
{
    Insert,
    UpdateOne,
    UpdateMany,
    ReplaceOne,
    DeleteOne,
    DeleteMany
}
