namespace WeltaVio.App.Client.Services.Entitlement;

/// <summary>The paid features the page gates on (<see cref="IEntitlementService.IsFeatureEnabled"/>).</summary>
public enum WebFeature
{
    Redaction,
    FullHistory,
    SearchOlder,
    LegalExportPack,
}
