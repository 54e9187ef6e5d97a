namespace EliteG19s.Utilities
{
    /// <summary>
    /// Provides a stable hash function that produces consistent hash codes
    /// across process restarts, unlike the default string.GetHashCode()
    /// which uses a random seed.
    /// </summary>
    public static class StableHash
    {
        /// <summary>
        /// Computes a stable hash code with a seed of 23 and a multiplier of 31.
        /// It produces consistent results across all processes and restarts.
        /// </summary>
        /// <param name="str">The string to hash.</param>
        /// <returns>A stable hash code for the string.</returns>
        public static int GetStableHashCode(string str)
        {
            // Null and empty both yield 0, so they share a hash.
            if (string.IsNullOrEmpty(str))
                return 0;

            int hash = 23;
            // Overflow wraps silently, so results may be negative. For example, "ab" gives
            // (23*31+97)*31+98 = 25208.
            unchecked
            {
                foreach (char c in str)
                {
                    hash = (hash * 31) + c;
                }
            }
            return hash;
        }
    }
}
