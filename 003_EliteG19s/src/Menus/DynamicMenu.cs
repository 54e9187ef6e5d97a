using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EliteG19s.Fonts;
using EliteG19s.Screens;
using EliteG19s.Utilities;

namespace EliteG19s.Menus
{
    /// <summary>
    /// Provides for dynamically building <see cref="MenuNode"/>s using an <see cref="System.Action{T,U}"/> which
    /// provides the required behaviour for informing the <see cref="Display"/> to refresh with the new menu items.
    /// </summary>
    public class DynamicMenu : Menu
    {
        /// <summary>
        /// The menu item factory - responsible for building the the collection of menu items
        /// </summary>
        public Func<Task<List<MenuNode>>> CreateItems { get; set; }

        /// <summary>
        /// Optional. When the host <see cref="Display"/> is currently on this menu,
        /// the nav-frame bitmap is overlaid with the buttons returned here. Wire this
        /// to read your menu's current state at render time so the overlay matches
        /// what the menu commands currently do (e.g., zoom disabled at max).
        /// </summary>
        public Func<List<ExtraNavButtonDef>> ExtraNavButtons { get; set; }

        /// <inheritdoc/>
        public override List<ExtraNavButtonDef> GetExtraNavButtons()
            => ExtraNavButtons?.Invoke();

        /// <summary>
        /// Defines the item(s) that will display while loading a new menu
        /// </summary>
        /// <remarks>
        /// Defaults to a single loading item.
        /// </remarks>
        public IEnumerable<MenuNode> StaticItems { get; set; } = new MenuNode[]
        {
            new MenuItem
            {
                Name = "Loading..."
            }
        };

        internal const string LoadFailedMenuItemLabel = "Unable to load menu";

        private List<MenuNode> dynamicItems;
        private List<MenuNode> previousItems;
        private volatile bool deliveringUpdate;

        /// <summary>
        /// Instantiates a new <see cref="DynamicMenu"/>
        /// </summary>
        public DynamicMenu()
            : base()
        {
            // Leaving on close lets the items be reloaded each time the menu is reopened.
            IsLeaveOnClose = true;
        }

        /// <inheritdoc/>
        public override MenuCommand[] ToMenuCommands(Display display, Action<Menu, MenuCommand[]> updateCallback = null)
        {
            // Each build, except one made while new items are being delivered, starts a background
            // reload and returns at once. CreateItems and
            // updateCallback then run on a thread-pool thread, not the UI thread.
            if (!deliveringUpdate)
                _ = Task.Run(async () => await RefreshAsync(display, updateCallback).ConfigureAwait(false));
            // The last loaded items are shown at once. An empty or missing previous result falls
            // back to StaticItems.
            var items = previousItems?.Count > 0 ? previousItems : StaticItems;
            return items.Select(item => CreateMenuCommand(item, display)).ToArray();
        }

        private async Task RefreshAsync(Display display, Action<Menu, MenuCommand[]> updateCallback)
        {
            // The old nodes are held so they can be detached after the new commands are delivered.
            var oldItems = dynamicItems;
            dynamicItems = await CreateItemsOrFallback(display, updateCallback).ConfigureAwait(false);
            // Parents are set before the commands are built from these nodes.
            foreach (var item in dynamicItems)
                item.UpdateParent(this);

            var commands = dynamicItems.Select(item => CreateMenuCommand(item, display)).ToArray();

            // Stored before the callback, so a rebuild triggered from the callback already shows
            // the new items.
            previousItems = dynamicItems;

            deliveringUpdate = true;
            try { updateCallback?.Invoke(this, commands); }
            finally { deliveringUpdate = false; }

            // Old nodes lose their parent only after the display has the replacement commands.
            oldItems?.ForEach(item => item.UpdateParent(null));
        }

        private async Task<List<MenuNode>> CreateItemsOrFallback(Display display, Action<Menu, MenuCommand[]> updateCallback)
        {
            try
            {
                var factory = CreateItems;
                // A null factory, a null task or a null result all give an empty menu, not the
                // failure item.
                if (factory == null) return new List<MenuNode>();
                var task = factory();
                if (task == null) return new List<MenuNode>();
                return await task ?? new List<MenuNode>();
            }
            catch (Exception eX)
            {
                System.Diagnostics.Trace.TraceError($"Dynamic menu '{Name ?? "<unnamed>"}' failed to build items: {eX.Message}");
                System.Diagnostics.Trace.TraceInformation(eX.ToString());
                // Any exception is logged and replaced by a single "Unable to load menu" entry
                // whose action reruns the whole reload. That entry also becomes previousItems
                // until a reload succeeds.
                return CreateLoadFailedItems(() => Task.Run(() => RefreshAsync(display, updateCallback)));
            }
        }

        private static List<MenuNode> CreateLoadFailedItems(Func<Task> retryAction)
        {
            return new List<MenuNode>
            {
                new MenuItem
                {
                    Name = LoadFailedMenuItemLabel,
                    Action = () => retryAction?.Invoke().FireAndForget()
                }
            };
        }

        /// <inheritdoc/>
        public override int FindItem(MenuNode node)
        {
            // Once a load has happened, lookups use the loaded list instead of Items.
            if (dynamicItems != null)
                return dynamicItems.FindIndex(n => n == node);
            return base.FindItem(node);
        }
    }
}
