using System.Collections.Generic;

using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis
{
    public sealed class FilterAnalyzerOptions
    {
        /// <summary>Allows the `$text` filter operator, which is opaque to field analysis.</summary>
        public bool AllowText { get; set; }
    }

    /// <summary>The result of analyzing a MongoDB filter.</summary>
    public sealed class FilterAnalysis
    {
        internal FilterAnalysis(FieldTouchSet touches, IReadOnlyDictionary<string, BsonValue> equality,
            bool usesText, bool isEmpty)
        {
            Touches = touches;
            TopLevelEquality = equality;
            UsesText = usesText;
            IsEmpty = isEmpty;
        }

        public FieldTouchSet Touches { get; }

        /// <summary>Whole-value equality comparands for the filter's top-level keys.</summary>
        public IReadOnlyDictionary<string, BsonValue> TopLevelEquality { get; }

        /// <summary>True when the filter uses a form that is opaque to field analysis (`$text`).</summary>
        public bool UsesText { get; }

        public bool IsEmpty { get; }

        /// <summary>Assert the implicitly read fields are permitted (the filter's read path).</summary>
        public void RequireReadable(IFieldAuthorizer authorizer, IEntitySchema schema, string resource = null) =>
            Touches.Require(authorizer, schema, resource);
    }
}
