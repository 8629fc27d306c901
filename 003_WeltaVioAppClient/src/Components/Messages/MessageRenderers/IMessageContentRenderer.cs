using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages.MessageRenderers;

/// <summary>Which message sub-components a message needs; implemented by <see cref="MessageContentRenderer"/>.</summary>
public interface IMessageContentRenderer
{
    IReadOnlyList<MessageFamily> Classify(MessageDto message, IReadOnlyList<AttachmentInfo>? attachments);
}
