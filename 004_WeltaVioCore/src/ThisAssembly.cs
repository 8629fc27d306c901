using System;
using System.Reflection;

#pragma warning disable
#nullable enable

/// <summary>
/// Provides compile-time metadata about the assembly being compiled.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>The Git commit ID of the source code for this build.</summary>
    internal const string GitCommitId = "1be2faee0b930b3f3d725d2c155a61b6a3cc2910";

    /// <summary>Gets the build configuration (typically Debug, Release, etc.).</summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>Gets the file version of the assembly.</summary>
    internal const string AssemblyFileVersion = "1.1.41.7138";
    
    /// <summary>AssemblyInformationalVersion</summary>
    internal const string AssemblyInformationalVersion = "1.1.41+1be2faee0b";
    
    /// <summary>AssemblyName</summary>
    internal const string AssemblyName = "WeltaVio.Core";
    
    /// <summary>AssemblyTitle</summary>
    internal const string AssemblyTitle = "WeltaVio.Core";
    
    /// <summary>AssemblyVersion</summary>
    internal const string AssemblyVersion = "1.1.0.0";
    
    /// <summary>GitCommitAuthorDate</summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639274037070000000L, DateTimeKind.Utc);
    
    /// <summary>CommitDate</summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639274037070000000L, DateTimeKind.Utc);
    
    /// <summary>IsPrerelease</summary>
    internal const bool IsPrerelease = false;
    
    /// <summary>IsPublicRelease</summary>
    internal const bool IsPublicRelease = true;
    
    /// <summary>RootNamespace</summary>
    internal const string RootNamespace = "WeltaVio.Core";
}
