/*
 * Attachment kinds as int codes; Unknown, File and Contact only alias existing values.
 */
namespace WeltaVio.Core.Enums;

public enum AttachmentType : int
{
    Generic = 0,
    Image = 1,
    Video = 2,
    Audio = 3,
    Sticker = 4,
    VCard = 5,
    Location = 6,
    Document = 7,
    Unknown = Generic, File = Generic, Contact = VCard
}
