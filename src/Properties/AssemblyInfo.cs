using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion(RevisionClass.FullVersion)]
[assembly: AssemblyFileVersion(RevisionClass.FullVersion)]
[assembly: InternalsVisibleTo("ZalteVan.COMMIFNet.Tests")]
