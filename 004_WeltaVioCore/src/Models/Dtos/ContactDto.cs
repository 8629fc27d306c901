/*
 * Holds one contact's required ids, optional display name and optional photo bytes, all fixed once
 * the object is initialized.
 */
namespace WeltaVio.Core.Models.Dtos;

public class ContactDto {
    public required string ContactId {
        get;
        init;
    }
    /// <summary>
    /// May be null, unlike the required Identifier, so a contact can have no name.
    /// </summary>
    public string? DisplayName {
        get;
        init;
    }
    public required string Identifier {
        get;
        init;
    }
    public byte[]? PhotoData {
        get;
        init;
    }
}
