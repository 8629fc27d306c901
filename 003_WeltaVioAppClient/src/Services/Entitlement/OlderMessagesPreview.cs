using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services.Entitlement;

/// <summary>Count of the messages hidden by the tier window plus the preview hits among them.</summary>
public sealed record OlderMessagesPreview(int TotalHiddenCount, IReadOnlyList<OlderMessagePreview> Previews);
