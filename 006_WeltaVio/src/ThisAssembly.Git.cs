using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Provides compile-time metadata about the assembly, derived from Git source-control information.
/// </summary>
/// <remarks>
/// This class exposes values such as the assembly name and version as constants so they can be
/// referenced in the code. It also includes Git-related metadata, such as the current commit ID
/// and commit timestamps.
/// </remarks>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[ExcludeFromCodeCoverage]
static partial class ThisAssembly
{
    /// <summary>
    /// The name of the project.
    /// </summary>
    internal const string AssemblyName = "WeltaVio.Devices.Contracts";

    /// <summary>
    /// The title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "WeltaVio.Devices.Contracts";
    /// <summary>
    /// The assembly version.
    /// </summary>
    internal const string AssemblyVersion = "1.1.0.0";
    /// <summary>
    /// The full Git commit ID (SHA) of the current source tree.
    /// </summary>
    internal const string GitCommitId = "1be2faee0b930b3f3d725d2c155a61b6a3cc2910";
    /// <summary>
    /// The date/time of the Git commit of the current source tree.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639274037070000000, DateTimeKind.Utc);
    /// <summary>
    /// The date/time of the authoring of the Git commit of the current source tree.
    /// </summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639274037070000000, DateTimeKind.Utc);
    /// <summary>
    /// The MSBuild $(Configuration) property when this source was built.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The assembly informational version.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.1.41+1be2faee0b";
    /// <summary>
    /// The assembly file version.
    /// </summary>
    internal const string AssemblyFileVersion = "1.1.41.7138";
    /// <summary>
    /// Indicates whether this assembly was built from a pre-release version of the source code.
    /// </summary>
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    /// <summary>
    /// The root namespace of the assembly.
    /// </summary>
    internal const string RootNamespace = "WeltaVio.Devices.Contracts";
}
