namespace WeltaVio.App.Client.Components.Messages.MessageRenderers;

/// <summary>One message sub-component, in the order <see cref="MessageContentRenderer"/> stacks them.</summary>
public enum MessageFamily
{
    SystemEvent,
    QuotedReply,
    VideoMessage,
    LivePhoto,
    AnimatedImage,
    AudioMessage,
    BalloonPlugin,
    Poll,
    SendEffect,
    MessageStatus,
    Reactions,
    ReadReceipt,
}
