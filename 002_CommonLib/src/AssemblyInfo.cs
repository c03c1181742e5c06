using System.Reflection;

[assembly: AssemblyVersion("1.0.8782.21164")]
[assembly: AssemblyFileVersion("1.0.8782.21164")]
[assembly: AssemblyInformationalVersion("4.24.82782+Branch.feature-branch-integration.Sha.1e76adf78cee9971f7d07d60d6791cd6e7d27a97")]
