// Mono's WinForms still has Menu and MenuItem classes; the program's own menu types are meant.
global using Menu = EliteG19s.Menus.Menu;
global using MenuItem = EliteG19s.Menus.MenuItem;
