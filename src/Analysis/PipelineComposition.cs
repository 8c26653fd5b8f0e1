/*
 * Builds an aggregation pipeline that runs the given filter and sort stages and then a $facet
 * returning one page of items beside a count of every match.
 */
using System.Collections.Generic;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis
{
    public static class PipelineComposition
    {
        public static List<BsonDocument> PageWithTotal(IEnumerable<BsonDocument> filterAndSortStages, long skip, long limit)
        {
            // A null stage list gives a pipeline holding only the facet. Total's $count runs on
            // the whole filtered set, so it is not limited by skip and limit.
            return new List<BsonDocument>(filterAndSortStages ?? System.Linq.Enumerable.Empty<BsonDocument>())
            {
                new BsonDocument("$facet", new BsonDocument
                {
                    { "items", new BsonArray { new BsonDocument("$skip", skip), new BsonDocument("$limit", limit) } },
                    { "total", new BsonArray { new BsonDocument("$count", "n") } }
                })
            };
        }
    }
}
