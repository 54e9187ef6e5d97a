[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EliteG19s.Core.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EliteG19s.Media.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EliteG19s.Start.Tests")]
