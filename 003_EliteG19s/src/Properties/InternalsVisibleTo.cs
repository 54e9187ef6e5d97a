[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EliteG19s.Core.Tests")]
