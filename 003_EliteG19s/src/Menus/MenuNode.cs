using System;
using EliteG19s.Fonts;

namespace EliteG19s.Menus
{
    /// <summary>
    /// Represents a node in a menu tree
    /// </summary>
    public abstract class MenuNode
    {
        /// <summary>
        /// The display name
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Dynamically evaluated name for items whose label changes across rebuilds
        /// (e.g., language selector items). When set, the menu rebuild mechanism re-evaluates
        /// this on each rebuild and reassigns <see cref="Name"/> so the rendered text reflects
        /// state changes that aren't tracked by closed-over captures.
        /// </summary>
        public virtual Func<string> DynamicName { get; set; }

        /// <summary>
        /// The associated icon
        /// </summary>
        public FontAwesome? Icon { get; set; }

        /// <summary>
        /// The parent <see cref="Menu"/> that contains this instance (defaults to <see langword="null"/>)
        /// </summary>
        public Menu Parent { get; set; } = null;

        /// <summary>
        /// Optional dynamic visibility predicate. When set, the menu builder calls this per node
        /// at render time and omits the item if the predicate returns <see langword="false"/>.
        /// Apps wire this to a feature-availability flag to hide items whose backing service
        /// failed to initialize.
        /// </summary>
        public Func<bool> DynamicIsVisible { get; set; } = null;

        /// <summary>
        /// Updates the <see cref="Parent"/> property
        /// </summary>
        /// <param name="parent">The parent <see cref="Menu"/> to update; Can be <see langword="null"/></param>
        internal virtual void UpdateParent(Menu parent)
        {
            // Virtual, so Menu can pass the change on to its children.
            Parent = parent;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as MenuNode);

        /// <summary>
        /// Determines equality by comparing <see cref="Name"/> and <see cref="Parent"/> properties
        /// </summary>
        /// <param name="that">The <see cref="MenuNode"/> to compare to</param>
        /// <returns><see langword="true"/> if the <see cref="MenuNode"/> are considered equal; <see langword="false"/> otherwise.</returns>
        public bool Equals(MenuNode that)
        {
            if(that != null)
            {
                // Equal when Name matches ordinally (two null names count as equal) and Parent is
                // the same reference. The node types are not compared, so two nodes with one name
                // under one parent are equal.
                return (Name?.Equals(that.Name, StringComparison.Ordinal) ?? that.Name == null)
                    && ((Parent == null && that.Parent == null) || (Parent == that.Parent));
            }
            return false;
        }

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(Name, Parent);

        /// <summary>
        /// Convert this menu node into a corresponding command
        /// </summary>
        /// <param name="display"></param>
        /// <returns></returns>
        public abstract MenuCommand ToMenuCommand(Display display);
    }
}
