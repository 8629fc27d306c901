using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyInformationalVersion = "1.1.41+1be2faee0b";
    internal const string AssemblyFileVersion = "1.1.41.7138";
    internal const string AssemblyVersion = "1.1.0.0";
    internal const string AssemblyConfiguration = "Release";
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "WeltaVio.Decoders.Heuristic";
    internal const string AssemblyTitle = "WeltaVio.Decoders.Heuristic";
    internal const string AssemblyName = "WeltaVio.Decoders.Heuristic";

    internal const string GitCommitId = "1be2faee0b930b3f3d725d2c155a61b6a3cc2910";
    internal const bool IsPrerelease = false;
    internal static readonly DateTime GitCommitDate = new DateTime(639274037070000000L, DateTimeKind.Utc);
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639274037070000000L, DateTimeKind.Utc);
}
