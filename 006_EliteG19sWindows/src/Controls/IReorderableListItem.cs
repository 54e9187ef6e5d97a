namespace EliteG19s.Windows.Controls
{
    /// <summary>
    /// One row of a <see cref="ReorderableListControl{TItem, TValue}"/>: the shown name and the
    /// edited value.
    /// </summary>
    public interface IReorderableListItem<T>
    {
        string Name { get; set; }
        T Value { get; }
    }
}
