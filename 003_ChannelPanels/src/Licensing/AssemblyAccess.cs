using System.Runtime.CompilerServices;

// The program reads the licence through LicenseReader; the tests check the licence arithmetic.
[assembly: InternalsVisibleTo("App")]
[assembly: InternalsVisibleTo("Tests")]
