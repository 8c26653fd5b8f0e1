using System;
using System.Collections.Generic;

namespace ObvaRen.Data.Authorization.Acl
{
    /// <summary>
    /// ACL column names and how they are classified. <see cref="AclFieldMap"/> lets a deployment
    /// that renamed a column point the lookups at the new name.
    /// </summary>
    public static class AclFields
    {
        public const string RolesAllowedToRead = "RolesAllowedToRead";
        public const string IdsAllowedToRead = "IdsAllowedToRead";
        public const string RolesAllowedToUpdate = "RolesAllowedToUpdate";
        public const string IdsAllowedToUpdate = "IdsAllowedToUpdate";
        public const string RolesAllowedToDelete = "RolesAllowedToDelete";
        public const string IdsAllowedToDelete = "IdsAllowedToDelete";
        /// <summary>
        /// LEGACY. These are kept only so that write paths can name them and refuse them. They
        /// grant nothing. Edit permission comes from the <c>...ToUpdate</c> columns.
        /// </summary>
        public const string RolesAllowedToWrite = "RolesAllowedToWrite";
        public const string IdsAllowedToWrite = "IdsAllowedToWrite";

        /// <summary>
        /// The shared message for refusing a write to either legacy column.
        /// </summary>
        public const string DiscardedWriteMessage = "RolesAllowedToWrite/IdsAllowedToWrite are discarded; remove this write.";

        /// <summary>The six action columns that a row-level ACL authorizes against.</summary>
        public static readonly IReadOnlyList<string> DecisionFields = new[]
        {
            RolesAllowedToRead, IdsAllowedToRead,
            RolesAllowedToUpdate, IdsAllowedToUpdate,
            RolesAllowedToDelete, IdsAllowedToDelete
        };

        /// <summary>The LEGACY write-ACL columns. They are recognised only so that a write naming
        /// them can be refused (<see cref="IsDiscardedField"/>).</summary>
        public static readonly IReadOnlyList<string> LegacyFields = new[]
        {
            RolesAllowedToWrite, IdsAllowedToWrite
        };

        /// <summary>Every field in the ACL contract, decision or legacy.</summary>
        public static readonly IReadOnlyList<string> AllFields = new[]
        {
            RolesAllowedToRead, IdsAllowedToRead,
            RolesAllowedToUpdate, IdsAllowedToUpdate,
            RolesAllowedToDelete, IdsAllowedToDelete,
            RolesAllowedToWrite, IdsAllowedToWrite
        };

        /// <summary>Write paths refuse these fields. They cannot authorize a row.</summary>
        public static IReadOnlyList<string> DiscardedFields => LegacyFields;

        /// <summary>
        /// Both sets use ordinal comparison, so a name that differs only in case is not an ACL
        /// field.
        /// </summary>
        private static readonly HashSet<string> AllFieldSet = new HashSet<string>(AllFields, StringComparer.Ordinal);
        private static readonly HashSet<string> DecisionFieldSet = new HashSet<string>(DecisionFields, StringComparer.Ordinal);

        /// <summary>Whether <paramref name="fieldName"/> is one of the eight recognised columns.</summary>
        public static bool IsAclField(string fieldName) => fieldName != null && AllFieldSet.Contains(fieldName);

        /// <summary>
        /// Whether <paramref name="fieldName"/> is one of the six columns that a row-level ACL
        /// authorizes against. The <see cref="LegacyFields"/> are excluded.
        /// </summary>
        public static bool IsDecisionField(string fieldName) => fieldName != null && DecisionFieldSet.Contains(fieldName);

        /// <summary>Whether <paramref name="fieldName"/> is a discarded write-ACL column.
        /// The comparison is ordinal and case-sensitive, like <see cref="IsAclField"/>.</summary>
        public static bool IsDiscardedField(string fieldName) =>
            string.Equals(fieldName, RolesAllowedToWrite, System.StringComparison.Ordinal)
            || string.Equals(fieldName, IdsAllowedToWrite, System.StringComparison.Ordinal);

        /// <summary>
        /// These always use the default map. A deployment with renamed columns must call
        /// AclFieldMap directly, or it gets the standard names.
        /// </summary>
        public static string RolesField(DataAction action) => AclFieldMap.Default.RolesField(action);

        public static string IdsField(DataAction action) => AclFieldMap.Default.IdsField(action);
    }

    /// <summary>
    /// The top-level ACL column names for each action.
    /// </summary>
    public sealed class AclFieldMap
    {
        /// <summary>The standard column set.</summary>
        public static readonly AclFieldMap Default = new AclFieldMap(
            AclFields.RolesAllowedToRead, AclFields.IdsAllowedToRead,
            AclFields.RolesAllowedToUpdate, AclFields.IdsAllowedToUpdate,
            AclFields.RolesAllowedToDelete, AclFields.IdsAllowedToDelete);

        private readonly string _rolesRead, _idsRead, _rolesUpdate, _idsUpdate, _rolesDelete, _idsDelete,
            _rolesRestore, _idsRestore;

        /// <param name="rolesRestore">The role column for Restore. Defaults to
        /// <paramref name="rolesDelete"/>.</param>
        /// <param name="idsRestore">The id column for Restore. Defaults to
        /// <paramref name="idsDelete"/>.</param>
        public AclFieldMap(string rolesRead, string idsRead, string rolesUpdate, string idsUpdate,
            string rolesDelete, string idsDelete, string? rolesRestore = null, string? idsRestore = null)
        {
            _rolesRead = Check(rolesRead, nameof(rolesRead));
            _idsRead = Check(idsRead, nameof(idsRead));
            _rolesUpdate = Check(rolesUpdate, nameof(rolesUpdate));
            _idsUpdate = Check(idsUpdate, nameof(idsUpdate));
            _rolesDelete = Check(rolesDelete, nameof(rolesDelete));
            _idsDelete = Check(idsDelete, nameof(idsDelete));
            // Restore shares the Delete columns unless given its own, so a user who may delete a
            // row may also restore it by default.
            _rolesRestore = rolesRestore == null ? _rolesDelete : Check(rolesRestore, nameof(rolesRestore));
            _idsRestore = idsRestore == null ? _idsDelete : Check(idsRestore, nameof(idsRestore));
        }

        public string RolesField(DataAction action)
        {
            switch (action)
            {
                case DataAction.Read:   return _rolesRead;
                case DataAction.Update: return _rolesUpdate;
                case DataAction.Delete: return _rolesDelete;
                case DataAction.Restore: return _rolesRestore;
                // Create and any other action throw, since there is no existing row whose ACL
                // could be checked.
                default: throw NoRowAcl(action);
            }
        }

        public string IdsField(DataAction action)
        {
            switch (action)
            {
                case DataAction.Read:   return _idsRead;
                case DataAction.Update: return _idsUpdate;
                case DataAction.Delete: return _idsDelete;
                case DataAction.Restore: return _idsRestore;
                default: throw NoRowAcl(action);
            }
        }

        private static System.ArgumentOutOfRangeException NoRowAcl(DataAction action) =>
            new System.ArgumentOutOfRangeException(nameof(action), action,
                "Only Read, Update, Delete and Restore are authorized by a row ACL. Create has no existing row (use TrustedAclStamper).");

        private static string Check(string name, string param)
        {
            // A name is rejected if it starts with "$" (an operator), contains "." (a nested path)
            // or contains NUL, so that it is always a plain top-level field.
            if (string.IsNullOrWhiteSpace(name) || name[0] == '$' || name.IndexOf('.') >= 0 || name.IndexOf('\0') >= 0)
                throw new System.ArgumentException("ACL field names must be non-empty top-level names without '.', NUL or a leading '$'.", param);
            // A legacy write column cannot be mapped to any action, so renaming cannot bring it
            // back as a grant.
            if (AclFields.IsDiscardedField(name))
                throw new System.ArgumentException(
                    "RolesAllowedToWrite/IdsAllowedToWrite are discarded and can never authorize an action "
                    + "(edit permission is RolesAllowedToUpdate/IdsAllowedToUpdate).", param);
            return name;
        }
    }
}
