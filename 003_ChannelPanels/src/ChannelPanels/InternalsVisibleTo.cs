using System.Runtime.CompilerServices;

// The sorter control is internal: its host program and the tests create it.
[assembly: InternalsVisibleTo("SorterExample")]
[assembly: InternalsVisibleTo("Tests")]
