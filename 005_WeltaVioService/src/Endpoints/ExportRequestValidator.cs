using Microsoft.AspNetCore.Http;
using WeltaVio.Core.Models.Export;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Request-shape validation for the web export routes: required ids and the device-agreement rule
/// against the <c>X-Device-Udid</c> header. Split out of <see cref="ExportEndpoints"/>.
/// </summary>
internal static class ExportRequestValidator
{
    /// <summary>
    /// Returns null when the request is valid. Checks run in order and only the first failure is
    /// reported.
    /// </summary>
    internal static IResult ValidateStart(WebExportRequest? request, IDeviceContextAccessor deviceContext)
    {
        if (request is null) return HandlerHelpers.ValidationError("Request body is required");
        if (string.IsNullOrWhiteSpace(request.DeviceUdid)) return HandlerHelpers.ValidationError("DeviceUdid is required");
        if (string.IsNullOrWhiteSpace(request.ChatId)) return HandlerHelpers.ValidationError("ChatId is required");
        if (string.IsNullOrWhiteSpace(request.TemplateId)) return HandlerHelpers.ValidationError("TemplateId is required");
        // Device agreement is checked last, so a body missing required ids gets the specific field
        // error rather than a header error.
        return ValidateDeviceAgreement(request.DeviceUdid, deviceContext);
    }

    internal static IResult? ValidateBatch(WebBatchExportRequest? request, IDeviceContextAccessor deviceContext)
    {
        if (request is null) return HandlerHelpers.ValidationError("Request body is required");
        if (string.IsNullOrWhiteSpace(request.DeviceUdid)) return HandlerHelpers.ValidationError("DeviceUdid is required");
        // An empty list is rejected the same way as a null one. Individual chat ids are not
        // checked for blank values here.
        if (request.ChatIds == null || request.ChatIds.Count == 0)
            return HandlerHelpers.ValidationError("At least one ChatId is required");
        if (string.IsNullOrWhiteSpace(request.TemplateId)) return HandlerHelpers.ValidationError("TemplateId is required");
        return ValidateDeviceAgreement(request.DeviceUdid, deviceContext);
    }

    /// <summary>
    /// The body's <c>DeviceUdid</c> must agree with the <c>X-Device-Udid</c> header. This
    /// rejects a body that points at a *different* device than the header — and a request
    /// with no header at all.
    /// </summary>
    private static IResult? ValidateDeviceAgreement(string bodyUdid, IDeviceContextAccessor deviceContext)
    {
        // Null at any level, including a null accessor, counts as a missing header and is
        // rejected.
        var headerUdid = deviceContext?.Current?.Device?.Udid;
        if (string.IsNullOrWhiteSpace(headerUdid))
            return HandlerHelpers.ValidationError("Device context is required (set the X-Device-Udid header)");
        // The match is ordinal, so UDIDs that differ only in letter case are treated as different
        // devices.
        if (!string.Equals(headerUdid, bodyUdid, StringComparison.Ordinal))
            return HandlerHelpers.ValidationError("DeviceUdid does not match the X-Device-Udid header");
        return null;
    }
}
