/*
 * Turns one table cell's text into QuestPDF content after substituting tokens. The exhibit token
 * is replaced first as plain text. The result then takes exactly one of three paths: a dynamic
 * component that computes a Bates number from the page being drawn, span-by-span rendering of
 * page-number and page-total tokens, or plain text. Every path applies the plan font's size and
 * the colour parsed by PdfTemplateRenderer.ParseColor. The class keeps no state, and RenderCell is
 * the entry point.
 */
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Export.RenderPlan.Models;
using WeltaVio.Export.Rendering;
using WeltaVio.Export.Utilities;

namespace WeltaVio.Export.Documents;

/// <summary>
/// Renders table-cell text, resolving exhibit, Bates and page-number tokens.
/// </summary>
internal sealed class ConversationCellRenderer
{
    /// <summary>
    /// Replaced before any Bates or page-number check, so exhibit values are already literal text
    /// by then.
    /// </summary>
    internal const string ExhibitToken = "{ExhibitNumber}";

    /// <summary>
    /// QuestPDF calls Compose for the page on which the cell is drawn, so the stamp follows that
    /// page's number.
    /// </summary>
    private sealed class BatesCellComponent : IDynamicComponent
    {
        private readonly string _template;
        private readonly WeltaVio.Export.RenderPlan.Models.PlanFont _font;
        private readonly BatesStampPlan _bates;

        public BatesCellComponent(string template, WeltaVio.Export.RenderPlan.Models.PlanFont font, BatesStampPlan bates)
        {
            _template = template;
            _font = font;
            _bates = bates;
        }

        public DynamicComponentComposeResult Compose(DynamicContext context)
        {
            // Bates counter = page number + bates.StartNumber - 1.
            int absolute = context.PageNumber + _bates.StartNumber - 1;
            // E.g. page 3 with StartNumber 1000 gives 1002. Prefix, digit count and separator are
            // then applied by BatesFormatter.
            var stamped = BatesFormatter.Format(_bates.Prefix, absolute, _bates.Digits, MapSeparator(_bates.Separator));
            var resolved = _template.Replace("{BatesNumber}", stamped, StringComparison.Ordinal);

            var element = context.CreateElement(c =>
            {
                c.Text(resolved).FontSize(_font.Size).FontColor(PdfTemplateRenderer.ParseColor(_font.Color));
            });

            // HasMoreContent false tells QuestPDF the stamp is complete in this single
            // composition.
            return new DynamicComponentComposeResult
            {
                Content = element,
                HasMoreContent = false
            };
        }

        /// <summary>
        /// Only "-" and "_" are recognised. Any other string, including an empty one, maps to
        /// Nothing.
        /// </summary>
        private static BatesSeparator MapSeparator(string separator) => separator switch
        {
            "-" => BatesSeparator.Hyphen,
            "_" => BatesSeparator.Underscore,
            _ => BatesSeparator.Nothing
        };
    }

    /// <summary>
    /// Renders one table cell's text, substituting the {ExhibitNumber} token first; the result then
    /// goes through the Bates and page-number handling below.
    /// </summary>
    internal static void RenderCell(IContainer container, string text, WeltaVio.Export.RenderPlan.Models.PlanFont font, BatesStampPlan? bates = null, ExhibitNumberFormatter? exhibit = null)
    {
        // Null or empty text still gives the container an empty column, and no token handling
        // runs.
        if (string.IsNullOrEmpty(text))
        {
            container.Column(_ => { });
            return;
        }

        if (exhibit != null && text.Contains(ExhibitToken, StringComparison.Ordinal))
        {
            text = text.Replace(ExhibitToken, exhibit.Format(), StringComparison.Ordinal);
        }

        // With no Bates stamp the token renders as nothing.
        if (bates == null) text = text.Replace("{BatesNumber}", string.Empty, StringComparison.Ordinal);

        // The three paths are tried in this order and only one runs.
        if (bates != null && text.Contains("{BatesNumber}", StringComparison.Ordinal))
        {
            container.Dynamic(new BatesCellComponent(text, font, bates));
        }
        else if (text.Contains("{PageNumber}") || text.Contains("{TotalPages}"))
        {
            RenderDynamicPageTokens(container, text, font);
        }
        else
        {
            container.Text(text).FontSize(font.Size).FontColor(PdfTemplateRenderer.ParseColor(font.Color));
        }
    }

    /// <summary>
    /// Renders a {PageNumber}/{TotalPages}-containing string segment by segment, substituting
    /// QuestPDF's page-number resolution only where a token literally appears.
    /// </summary>
    private static void RenderDynamicPageTokens(IContainer container, string text, WeltaVio.Export.RenderPlan.Models.PlanFont font)
    {
        container.Text(t =>
        {
            t.DefaultTextStyle(x => x.FontSize(font.Size).FontColor(PdfTemplateRenderer.ParseColor(font.Color)));

            var remaining = text;
            // Each pass emits the literal text before the earliest token, then that token. E.g.
            // "Page {PageNumber} of {TotalPages}" yields "Page ", the current page, " of ", then
            // the total.
            while (remaining.Length > 0)
            {
                var pageIdx = remaining.IndexOf("{PageNumber}", StringComparison.Ordinal);
                var totalIdx = remaining.IndexOf("{TotalPages}", StringComparison.Ordinal);

                int nextIdx;
                bool isPageNumber;
                // When both tokens appear, the lower index is handled first.
                if (pageIdx >= 0 && (totalIdx < 0 || pageIdx <= totalIdx))
                {
                    nextIdx = pageIdx;
                    isPageNumber = true;
                }
                else if (totalIdx >= 0)
                {
                    nextIdx = totalIdx;
                    isPageNumber = false;
                }
                else
                {
                    t.Span(remaining);
                    return;
                }

                // A token at the very start emits no empty span before it.
                if (nextIdx > 0)
                {
                    t.Span(remaining[..nextIdx]);
                }

                if (isPageNumber) t.CurrentPageNumber();
                else t.TotalPages();

                // Both tokens are 12 characters long, so this skip also steps past "{TotalPages}".
                remaining = remaining[(nextIdx + "{PageNumber}".Length)..];
            }
        });
    }
}
