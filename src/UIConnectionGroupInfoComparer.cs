using System.Collections.Generic;
using System.Linq;

namespace ZalriLio.SqlPrompt.TabHistory
{
    /// <summary>
    /// Equality comparer to test equality between two connection groups.
    /// Two groups are equal when their connections have the same set of server names.
    /// </summary>
    public sealed class UIConnectionGroupInfoComparer : IEqualityComparer<ZalrilioUIConnectionGroupInfo>
    {
        /// <summary>
        /// Only server names count, and order and duplicates are ignored. For example, {A, B, A}
        /// equals {B, A}.
        /// </summary>
        public bool Equals(ZalrilioUIConnectionGroupInfo groupA, ZalrilioUIConnectionGroupInfo groupB)
        {
            if (ReferenceEquals(groupA, groupB)) return true;
            if (groupA == null || groupB == null) return false;

            var connectionInfoA = groupA.Select(connectionInfo => connectionInfo.ServerName);
            var connectionInfoB = groupB.Select(connectionInfo => connectionInfo.ServerName);

            return new HashSet<string>(connectionInfoA).SetEquals(connectionInfoB);
        }

        /// <summary>
        /// Multiplying the per-server terms makes the result independent of connection order.
        /// Inside unchecked, overflow wraps instead of throwing.
        /// </summary>
        public int GetHashCode(ZalrilioUIConnectionGroupInfo connectionGroupInfo)
        {
            unchecked
            {
                var hashCode = 17;
                foreach (var connectionInfo in connectionGroupInfo)
                    hashCode *= 19 + connectionInfo.ServerName.GetHashCode();
                return hashCode;
            }
        }
    }
}
