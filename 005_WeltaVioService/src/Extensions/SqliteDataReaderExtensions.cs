/*
 * Typed column readers for SqliteDataReader. Get, GetOptional and GetRequired differ only in how
 * they treat a missing column or NULL. All three then hand off to GetValueCore, which picks a
 * reader call by the target type's name and sends DateTime through ParseDateTime.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Extensions;

public static class SqliteDataReaderExtensions
{
    public static T? Get<T>(this SqliteDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        // NULL yields default(T), which is null for reference and Nullable types but 0 or false
        // when T is a plain value type such as int.
        if (reader.IsDBNull(ordinal))
            return default;

        return GetValueCore<T>(reader, ordinal);
    }

    public static T? GetOptional<T>(this SqliteDataReader reader, string columnName)
    {
        // A column absent from the result set returns default instead of the exception GetOrdinal
        // would throw.
        var ordinal = TryGetOrdinal(reader, columnName);
        if (ordinal < 0)
            return default;

        if (reader.IsDBNull(ordinal))
            return default;

        return GetValueCore<T>(reader, ordinal);
    }

    private static int TryGetOrdinal(SqliteDataReader reader, string columnName)
    {
        // A linear, case-insensitive scan of the column names; the first match wins, and -1
        // signals that the column is absent.
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    public static T GetRequired<T>(this SqliteDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        if (reader.IsDBNull(ordinal))
            throw new InvalidOperationException($"Column '{columnName}' is NULL but was expected to have a value.");

        return GetValueCore<T>(reader, ordinal);
    }

    private static T GetValueCore<T>(SqliteDataReader reader, int ordinal)
    {
        var type = typeof(T);
        var underlying = Nullable.GetUnderlyingType(type) ?? type;

        // Dispatch uses the underlying type's name, so int? and int both read through GetInt32.
        // Booleans are stored as integers, and any nonzero value reads as true (2 gives true).
        // Types not listed fall through to GetFieldValue<T>.
        return underlying.Name switch
        {
            nameof(String) => (T)(object)reader.GetString(ordinal),
            nameof(Int64) => (T)(object)reader.GetInt64(ordinal),
            nameof(Int32) => (T)(object)reader.GetInt32(ordinal),
            nameof(Boolean) => (T)(object)(reader.GetInt32(ordinal) != 0),
            nameof(Double) => (T)(object)reader.GetDouble(ordinal),
            nameof(DateTime) => ParseDateTime<T>(reader, ordinal),
            nameof(Byte) when type.IsArray =>
                (T)(object)(byte[])reader.GetValue(ordinal),
            _ => reader.GetFieldValue<T>(ordinal)
        };
    }

    private static T ParseDateTime<T>(SqliteDataReader reader, int ordinal)
    {
        var fieldType = reader.GetFieldType(ordinal);
        // Text columns are parsed with RoundtripKind, so a trailing Z yields a Utc DateTime and a
        // value with no zone stays Unspecified; other storage types go through GetDateTime.
        if (fieldType == typeof(string))
        {
            var str = reader.GetString(ordinal);
            var dt = DateTime.Parse(str, null, System.Globalization.DateTimeStyles.RoundtripKind);
            return (T)(object)dt;
        }
        return (T)(object)reader.GetDateTime(ordinal);
    }
}
