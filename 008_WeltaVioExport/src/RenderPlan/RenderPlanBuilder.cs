/*
 * Builds a render plan from an export request. First it gates the request, then it optionally
 * narrows the messages to a date window. The resulting request and its template go to the
 * page-setup, header/footer, summary and date-header builders, and the attachment list is built
 * locally. The margin-clamp diagnostic from page setup is passed into the plan, and BatchDivider
 * is always null here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Rendering;
using WeltaVio.Export.RenderPlan.Builders;
using WeltaVio.Export.RenderPlan.Models;

namespace WeltaVio.Export.RenderPlan;

public static class RenderPlanBuilder
{
    public static Models.RenderPlan Build(
        ExportRequest request,
        IReadOnlyList<MessageRenderContext>? messageContexts = null)
    {
        // Clamp gated bindable fields to their effective values before the
        // builders run.
        request = ExportRequestGating.Apply(request);

        var messages = request.Messages;
        // Both bounds are inclusive and each is optional. With only FilterFrom set, every message
        // dated on or after it is kept.
        if (request.FilterFrom.HasValue || request.FilterTo.HasValue)
        {
            messages = request.Messages
                .Where(m => (!request.FilterFrom.HasValue || m.MessageDate >= request.FilterFrom.Value)
                         && (!request.FilterTo.HasValue   || m.MessageDate <= request.FilterTo.Value))
                .ToList()
                .AsReadOnly();
            // The request is replaced so that the summary, header/footer and locally built date
            // contexts all see the filtered list. Contexts passed in by the caller are used as
            // given and are not filtered here.
            request = ExportRequestGating.WithMessages(request, messages);
        }

        var template = request.Template;

        var pageSetupResult = PageSetupBuilder.BuildWithDiagnostics(template);
        var pageSetup = pageSetupResult.PageSetup;
        var headerFooter = HeaderFooterBuilder.Build(request);
        var summaryPage = SummaryPageBuilder.Build(request);
        // Null falls back to locally built contexts.
        var dateHeaders = DateHeaderBuilder.Build(
            template,
            messageContexts ?? Rendering.MessageRenderContextBuilder.BuildAll(request));
        var attachmentList = BuildAttachmentList(request);

        return new Models.RenderPlan(pageSetup, headerFooter, summaryPage, dateHeaders,
            BatchDivider: null, attachmentList, pageSetupResult.MarginClamp);
    }

    /// <summary>
    /// Returns null only when the template turns the list off. If no attachment passes the filter,
    /// it returns a plan with zero items.
    /// </summary>
    private static AttachmentListPlan? BuildAttachmentList(ExportRequest request)
    {
        if (!request.Template.IncludeAttachmentList)
        {
            return null;
        }

        // An attachment is kept only when it has both a file name and a MIME type, and that MIME
        // type is not text/html in any letter case.
        var items = request.Attachments
            .Where(a => !string.IsNullOrEmpty(a.FileName)
                     && !string.IsNullOrEmpty(a.MimeType)
                     && !a.MimeType.Equals("text/html", StringComparison.OrdinalIgnoreCase))
            .Select(a => new AttachmentListItem(a.FileName!, a.MimeType!, a.FileSize))
            .ToList()
            .AsReadOnly() as IReadOnlyList<AttachmentListItem>;

        return new AttachmentListPlan(items);
    }
}
