using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// Paging argument conversion shared by the typed, BSON and ordered-values paging operations (pages are
/// zero-indexed: skip = pageNo * pageSize).
/// </summary>
internal static class ReadPaging
{
    /// <summary>
    /// Builds the operation's shape: skip = pageNo * pageSize, limit = pageSize. A caller-owned Skip/Limit
    /// is rejected, because the page math owns both.
    /// </summary>
    public static ReadShape Shape(FindShape? shape, int pageNo, int pageSize)
    {
        // Negative arguments are rejected, and skip is checked in long so a huge pageNo is refused
        // rather than wrapping.
        if (pageNo < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pageNo),
                pageNo,
                "The page number must not be negative (pages are zero based, like the legacy repositories).");
        }

        if (pageSize < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize), pageSize, "The page size must not be negative.");
        }

        // Checked in long before the int multiply further down. Example: pageNo 50000 × pageSize
        // 50000 = 2,500,000,000 exceeds int.MaxValue and is refused.
        if ((long)pageNo * pageSize > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(pageNo), pageNo, "pageNo * pageSize is too large.");
        }

        // A caller Skip or Limit would clash with the page math, so it is refused rather than
        // silently dropped or merged.
        if (shape != null && (shape.Skip != null || shape.Limit != null))
        {
            throw new ArgumentException(
                "A paged operation owns skip and limit; leave FindShape.Skip/Limit unset.",
                nameof(shape));
        }

        var result = ReadShape.From(shape);
        // A pageSize of 0 sets neither skip nor limit, so the whole matching set comes back and
        // pageNo is ignored. Example: pageNo 2, pageSize 25 gives skip 50 and limit 25.
        if (pageSize > 0)
        {
            result.Skip = pageNo * pageSize;
            result.Limit = pageSize;
        }

        return result;
    }

    public static string[]? OrderedValues(IEnumerable<string>? values)
    {
        if (values == null)
        {
            return null;
        }

        // The values are materialized once, so a lazy sequence is enumerated only a single time.
        var ordered = values.ToArray();
        if (ordered.Length == 0)
        {
            return null;
        }

        // The ranking values are written into the pipeline, so their number is capped.
        if (ordered.Length > 1000)
        {
            throw new ArgumentException(
                "Too many ordered values (max " + 1000.ToString() + ").",
                nameof(values));
        }

        // A null entry would become a BSON null element in the ranking expression.
        if (ordered.Any(v => v == null))
        {
            throw new ArgumentException("Ordered values must not contain null.", nameof(values));
        }

        return ordered;
    }
}
