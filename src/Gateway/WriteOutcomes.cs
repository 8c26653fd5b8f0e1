namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>Counts of an update, replace or upsert.</summary>
public sealed class UpdateOutcome
{
    public UpdateOutcome(long matched, long modified, long upserted)
    {
        Matched = matched;
        Modified = modified;
        Upserted = upserted;
    }

    public long Matched { get; }
    public long Modified { get; }
    public long Upserted { get; }
}

/// <summary>Rows written by an insert, and the rows the server rejected.</summary>
public sealed class InsertOutcome
{
    public InsertOutcome(long inserted, IReadOnlyList<WriteFailure>? failures)
    {
        Inserted = inserted;
        Failures = failures ?? Array.Empty<WriteFailure>();
    }

    public long Inserted { get; }
    public IReadOnlyList<WriteFailure> Failures { get; }
}

/// <summary>One rejected item: its index in the caller's batch and the server's code and message.</summary>
public sealed class WriteFailure
{
    public WriteFailure(int index, int code, string message)
    {
        Index = index;
        Code = code;
        Message = message;
    }

    public int Index { get; }
    public int Code { get; }
    public string Message { get; }
}

/// <summary>Counts of a bulk write, and the indexes of the items that were not executed.</summary>
public sealed class BulkOutcome
{
    public BulkOutcome(long inserted, long matched, long modified, long deleted, long upserted,
        IReadOnlyList<int>? notExecutedIndexes = null)
    {
        Inserted = inserted;
        Matched = matched;
        Modified = modified;
        Deleted = deleted;
        Upserted = upserted;
        NotExecutedIndexes = notExecutedIndexes ?? Array.Empty<int>();
    }

    public long Inserted { get; }
    public long Matched { get; }
    public long Modified { get; }
    public long Deleted { get; }
    public long Upserted { get; }
    public IReadOnlyList<int> NotExecutedIndexes { get; }
}
