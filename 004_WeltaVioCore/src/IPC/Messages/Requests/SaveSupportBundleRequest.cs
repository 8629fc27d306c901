using System.Collections.Generic;
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Writes a support bundle archive on the host.
/// </summary>
[MessageContract(ResponseType = typeof(SaveSupportBundleResponse), Version = "1.0.0")]
public class SaveSupportBundleRequest : RequestBase
{
}

public class SaveSupportBundleResponse : ResponseBase
{
    /// <summary>
    /// Bundle files are named prefix + suffix + extension, so tools that find bundles match on both
    /// constants.
    /// </summary>
    public const string FileNamePrefix = "support-bundle-";
    public const string FileNameExtension = ".zip";

    public string? BundlePath { get; set; }

    /// <summary>
    /// Included and omitted lists together account for every file considered for the bundle.
    /// </summary>
    public List<string> IncludedFiles { get; set; } = new();

    public List<string> OmittedFiles { get; set; } = new();

    /// <summary>Count of redactions applied to the bundle, per kind.</summary>
    public Dictionary<SupportBundleRedaction, int> Redactions { get; set; } = new();
}
