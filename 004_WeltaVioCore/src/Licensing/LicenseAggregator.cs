using System;
using System.Collections.Generic;
using WeltaVio.Core.Entitlements;
using WeltaVio.Core.Infrastructure;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Core.Licensing
{
    /// <summary>
    /// Picks the highest-priority honoured license across all registered
    /// <see cref="ILicenseSource"/> implementations. Sources that fail to produce
    /// an entitlement (null, signature invalid, expired beyond grace) are skipped.
    ///
    /// Returns a Free-tier fallback (<c>ExpiresAt = DateTime.MaxValue</c>,
    /// <c>Source = ""</c>) when no source produces an entitlement — this lets
    /// callers always have a valid <see cref="LicenseEntitlement"/> to bind UI to.
    /// </summary>
    public sealed class LicenseAggregator : ComponentBase, ILicenseAggregator
    {
        private readonly IEnumerable<ILicenseSource> _sources;

        public LicenseAggregator(IEnumerable<ILicenseSource> sources, ILogger<LicenseAggregator> logger)
            : base(logger, nameof(LicenseAggregator))
        {
            _sources = sources;
        }

        /// <summary>
        /// MaxValue expiry keeps the fallback from ever being treated as expired.
        /// </summary>
        private static readonly LicenseEntitlement FreeFallback = new(
            Tier: LicenseTier.Free,
            ExpiresAt: DateTime.MaxValue,
            CustomerId: "",
            Licensee: "",
            Lep: false,
            LepExpiresAt: null,
            BillingCadence.Annual);

        /// <inheritdoc />
        public LicenseEntitlement GetEffectiveEntitlement()
        {
            // Pick the winning Tier by max-Tier across honoured sources; on a tie the first
            // source in enumeration order wins. The LEP lifetime bit is then OR-folded
            // separately from the winning tier: when any honoured source carries Lep=true,
            // the aggregate reports Lep=true and the FURTHEST LepExpiresAt across those sources.
            LicenseEntitlement? winning = null;
            var anyLep = false;
            DateTime? furthestLepExpiry = null;

            foreach (var source in _sources)
            {
                var candidate = source.TryGetEntitlement();
                if (candidate is null) continue;

                // Checked again here because sources cache their result, which may have expired
                // since it was loaded.
                var now = DateTime.UtcNow;
                if (!candidate.CompleteHonoured(now) && !candidate.LepHonoured(now)) continue;

                if (candidate.Lep)
                {
                    anyLep = true;
                    // LepExpiry is compared as is; a null value on the first LEP source sets the
                    // running maximum to null.
                    if (furthestLepExpiry is null || candidate.LepExpiry > furthestLepExpiry.Value)
                        furthestLepExpiry = candidate.LepExpiry;
                }

                // Use `>` (strictly greater) so on a Tier tie the first-encountered source wins.
                if (winning is null || candidate.Tier > winning.Tier)
                {
                    winning = candidate;
                }
            }

            if (winning is not null)
            {
                // The with-expression copies the winner, so the source's cached entitlement is
                // left unchanged.
                return winning with
                {
                    Lep = anyLep,
                    LepExpiresAt = anyLep ? furthestLepExpiry : null
                };
            }

            // Returned when there are no sources or none is honoured, so callers never receive
            // null.
            return FreeFallback;
        }
    }
}
