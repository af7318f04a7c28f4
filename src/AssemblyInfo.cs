using System.Reflection;
using DradeNor;

[assembly: AssemblyVersion(ReleaseIntegrity.AssemblyVersion)]
[assembly: AssemblyFileVersion(ReleaseIntegrity.AssemblyVersion)]
