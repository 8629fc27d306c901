/*
 * Derives the free-tier watermark decision and the licensee name from an optional license
 * aggregator. Without an aggregator there is no watermark and the name is empty.
 */
using WeltaVio.Core.Licensing;
using WeltaVio.Export.Watermark;

namespace WeltaVio.Export.Internal;

internal sealed class LicenseSnapshot
{
    private readonly ILicenseAggregator? _licenseAggregator;

    internal LicenseSnapshot(ILicenseAggregator? licenseAggregator)
    {
        _licenseAggregator = licenseAggregator;
    }

    internal bool ShouldApplyFreeWatermark()
    {
        return _licenseAggregator is not null
            && WatermarkOverlay.ShouldApply(_licenseAggregator.GetEffectiveEntitlement().Tier);
    }

    internal string ResolveLicenseeName()
    {
        if (_licenseAggregator is null)
            return string.Empty;
        var ent = _licenseAggregator.GetEffectiveEntitlement();
        // The name is returned only for the Complete tier when it is honoured at the current UTC
        // time.
        if (ent.Tier != LicenseTier.Complete || !ent.CompleteHonoured(DateTime.UtcNow))
            return string.Empty;
        return ent.Licensee ?? string.Empty;
    }
}
