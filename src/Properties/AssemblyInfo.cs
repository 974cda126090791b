using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("PS3Merge")]
[assembly: AssemblyProduct("PS3Merge")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

// Identifies the program to the update feed.
[assembly: Guid("4638d16e-16c2-40fe-88eb-731774003fbb")]
