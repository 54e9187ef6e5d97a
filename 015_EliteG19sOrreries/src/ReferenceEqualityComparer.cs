using System.Collections;
using System.Runtime.CompilerServices;

namespace EliteG19s.Orreries;

/// <summary>
/// Compares by reference, ignoring any Equals override (net48 lacks the framework's own).
/// </summary>
public sealed class ReferenceEqualityComparer : IEqualityComparer<object>, IEqualityComparer
{
    private ReferenceEqualityComparer()
    {
    }

    public static ReferenceEqualityComparer Instance { get; } = new();

    public new bool Equals(object x, object y) => ReferenceEquals(x, y);

    public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
}
