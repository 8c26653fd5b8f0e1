using MongoDB.Bson;
using ObvaRen.Data.Authorization.Acl;

namespace ObvaRen.Data.Authorization.Gateway
{
    internal static class GatewayAcl
    {
        /// <summary>An ACL clause that matches every row.</summary>
        public static BsonDocument PassAll()
        {
            // Every stored document has an _id, so requiring that _id exists matches every row.
            return new BsonDocument("_id", new BsonDocument("$exists", true));
        }

        /// <summary>An ACL clause that matches no row.</summary>
        public static BsonDocument None()
        {
            return AclFilter.MatchNothing();
        }
    }
}
