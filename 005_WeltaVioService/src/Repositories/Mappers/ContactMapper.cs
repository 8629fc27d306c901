/*
 * Builds Contact objects from the current row of a SQLite reader, reading each property from the
 * column of the same name. The two methods differ only in Identifier. The second never reads that
 * column and assigns null despite the non-nullable property, so it can map result sets that lack
 * the column.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Repositories.Mappers;

internal static class ContactMapper
{
    /// <summary>
    /// Reads only the reader's current row, so the caller must have advanced it with Read first.
    /// </summary>
    public static Contact MapContact(SqliteDataReader reader)
    {
        return new Contact
        {
            ContactId = reader.GetRequired<string>("ContactId"),
            Identifier = reader.Get<string>("Identifier"),

            DisplayName = reader.Get<string>("DisplayName"),
            IsDeleted = reader.GetRequired<bool>("IsDeleted"),
            DeletedAt = reader.Get<DateTime?>("DeletedAt"),

            CreatedAt = reader.GetRequired<DateTime>("CreatedAt"),
            UpdatedAt = reader.GetRequired<DateTime>("UpdatedAt"),

        IsAddressBook = reader.Get<bool>("IsAddressBook"),
        PhotoData = reader.Get<byte[]?>("PhotoData"),
        };
    }

    /// <summary>
    /// Callers get a Contact whose Identifier is null and must not dereference it.
    /// </summary>
    public static Contact MapContactWithoutIdentifier(SqliteDataReader reader)
    {
        return new Contact
        {
            ContactId = reader.GetRequired<string>("ContactId"),
            Identifier = null!,

            DisplayName = reader.Get<string>("DisplayName"),
            IsDeleted = reader.GetRequired<bool>("IsDeleted"),
            DeletedAt = reader.Get<DateTime?>("DeletedAt"),

            CreatedAt = reader.GetRequired<DateTime>("CreatedAt"),
            UpdatedAt = reader.GetRequired<DateTime>("UpdatedAt"),

        IsAddressBook = reader.Get<bool>("IsAddressBook"),
        PhotoData = reader.Get<byte[]?>("PhotoData"),
        };
    }
}
