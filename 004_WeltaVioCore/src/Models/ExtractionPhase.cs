/*
 * Phases from NotStarted = 0 to Complete = 9 and Failed = 10; Conversations, Attachments and
 * Completed only alias existing phases.
 */
namespace WeltaVio.Core.Models;

public enum ExtractionPhase
{
    NotStarted,
    LocatingChatDatabase,
    MessageExtraction,
    ConversationExtraction,
    AttachmentExtraction,
    ContactExtraction,
    LinkPreviewImageDownload,
    DeletionDetection,
    IndexUpdate,
    Complete,
    Failed,
    Conversations = ConversationExtraction, Attachments = AttachmentExtraction, Completed = Complete
}
