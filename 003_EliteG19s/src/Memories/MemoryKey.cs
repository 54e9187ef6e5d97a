/*
 * Identifies a stored memory by commander name, beta flag and platform, so one commander keeps
 * separate memories per platform and for a beta account. Equality compares all three fields using
 * ordinal string comparison, and GetHashCode multiplies terms built from the same three fields.
 */
namespace EliteG19s.Memories
{
    public class MemoryKey
    {
        public string CommanderName
        {
            get;
            set;
        }

        public bool IsBetaAccount
        {
            get;
            set;
        }

        public string Platform
        {
            get;
            set;
        }

        public override int GetHashCode()
        {
            int hash = 23;
            hash = (hash * (31 + CommanderName?.GetHashCode() ?? 0));
            hash = (hash * (31 + IsBetaAccount.GetHashCode()));
            hash = hash * (31 + Platform?.GetHashCode() ?? 0);
            return hash;
        }
        public override bool Equals(object obj)
        {
            // Null, or any object that is not a MemoryKey, compares unequal.
            return Equals(obj as MemoryKey);
        }
        /// <summary>
        /// Commander name, beta flag and platform are all compared.
        /// </summary>
        public bool Equals(MemoryKey that)
        {
            return
                that != null
                && ((that.CommanderName == null && CommanderName == null) || (that.CommanderName == CommanderName))
                && that.IsBetaAccount == IsBetaAccount
                && that.Platform == Platform
                ;
        }
    }
}
