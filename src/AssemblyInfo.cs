using System.Reflection;

[assembly: AssemblyTitle("BMC Kit")]
[assembly: AssemblyVersion("1.6.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BMCKit.Tests")]
