[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dalvonia.Tests")]
