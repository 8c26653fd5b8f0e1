/*
 * Grants or denies field paths using only the entity schema, with no per-caller rules: a path
 * passes if the schema resolves it, except that the root passes only for Project and protected
 * metadata is refused for Create and Update. Authorize and GrantedLeafPaths apply the same Decide
 * rule.
 */
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Internal host-maintained authorizer for projection materialization.
    /// </summary>
    internal sealed class WaivedFieldAuthorizer : IFieldAuthorizer
    {
        private readonly IEntitySchema _schema;

        public WaivedFieldAuthorizer(IEntitySchema schema)
        {
            _schema = schema ?? throw new ArgumentNullException(nameof(schema));
        }

        /// <summary>
        /// DenyCode.None means granted. For example, Update on a protected leaf yields
        /// ProtectedMetadata, while Project on that same leaf yields None.
        /// </summary>
        private DenyCode Decide(DataAction action, FieldPath path)
        {
            if (path.IsRoot)
            {
                return action == DataAction.Project ? DenyCode.None : DenyCode.InvalidPlan;
            }

            if (!_schema.TryResolve(path, out var node))
            {
                return DenyCode.FieldNotPermitted;
            }

            if ((action == DataAction.Create || action == DataAction.Update) && node.IsProtectedMetadata)
            {
                return DenyCode.ProtectedMetadata;
            }

            return DenyCode.None;
        }

        public FieldDecisions Authorize(DataAction action, IEnumerable<FieldPath> paths)
        {
            var granted = new List<FieldPath>();
            var denied = new Dictionary<FieldPath, DenyCode>();
            foreach (var path in paths)
            {
                var code = Decide(action, path);
                if (code == DenyCode.None)
                {
                    granted.Add(path);
                }
                else
                {
                    // A repeated denied path just overwrites its entry with the same code, since
                    // Decide depends only on the action and path.
                    denied[path] = code;
                }
            }
            return new FieldDecisions(granted, denied);
        }

        public IReadOnlyCollection<FieldPath> GrantedLeafPaths(DataAction action)
        {
            // Only leaves under the root are listed, so the root itself never appears here.
            return _schema
                .LeavesUnder(FieldPath.Root)
                .Where(leaf => Decide(action, leaf.Path) == DenyCode.None)
                .Select(leaf => leaf.Path)
                .ToList();
        }
    }
}
