using System;
using System.Collections.Generic;
using System.Linq;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Compares the previously stored users of a group with a fresh read and reports whether
    /// the share of removed users reaches the threshold percentage.
    /// </summary>
    internal static class GroupCacheThreshold
    {
        // 100 disables the guard.
        public const int Disabled = 100;

        internal struct Result
        {
            public int OldCount;
            public int NewCount;
            public int Removed;       // distinct old users absent from the fresh read
            public int Added;         // distinct users in the fresh read absent from the old set
            public double RemovalPercent;
            public bool IsHit;        // Removed / OldCount * 100 >= threshold
        }

        /// <summary>
        /// Duplicates collapse before counting, case-sensitively. Example: old {a,b,c,d} and new
        /// {a,b,e} give Removed 2, Added 1, 50%, a hit at threshold 50. Threshold 100 never hits,
        /// even when every user was removed.
        /// </summary>
        public static Result Evaluate(IEnumerable<string> oldUsers, IEnumerable<string> newUsers, int thresholdPercent)
        {
            var oldSet = new HashSet<string>(oldUsers);
            var newSet = new HashSet<string>(newUsers);

            var result = new Result
            {
                OldCount = oldSet.Count,
                NewCount = newSet.Count,
                Removed = oldSet.Count(u => !newSet.Contains(u)),
                Added = newSet.Count(u => !oldSet.Contains(u)),
            };

            // With no removals the percent stays 0 and IsHit false. Removals imply at least one
            // old user, so OldCount is never 0 in the division.
            if (result.Removed == 0)
                return result;

            result.RemovalPercent = result.Removed * 100.0 / result.OldCount;
            result.IsHit = thresholdPercent != Disabled && result.RemovalPercent >= thresholdPercent;
            return result;
        }
    }
}
