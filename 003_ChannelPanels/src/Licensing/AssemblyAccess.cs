using System.Runtime.CompilerServices;

// The program reads the licence through LicenseReader.
[assembly: InternalsVisibleTo("App")]
