/*
 * Wraps one SqliteCommand so named parameters can be added in a fluent chain; each method adds to
 * that command's Parameters and returns the same binder. Null values become DBNull.Value so SQLite
 * stores NULL, booleans are stored as the integers 1 or 0, and DateTime values are stored as
 * round-trip "O" text.
 */
using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Data;

internal sealed class SqliteParameterBinder
{
    private readonly SqliteCommand _command;

    public SqliteParameterBinder(SqliteCommand command)
    {
        _command = command ?? throw new ArgumentNullException(nameof(command));
    }

    public SqliteParameterBinder Add(string name, string? value)
    {
        // The cast to object gives both operands of ?? a common type, since string and DBNull do
        // not convert to each other.
        _command.Parameters.AddWithValue(name, value ?? (object)DBNull.Value);
        return this;
    }

    public SqliteParameterBinder Add<T>(string name, T value)
        where T : struct
    {
        _command.Parameters.AddWithValue(name, value);
        return this;
    }

    public SqliteParameterBinder Add<T>(string name, T? value)
        where T : struct
    {
        _command.Parameters.AddWithValue(name, value.HasValue ? value.Value : DBNull.Value);
        return this;
    }

    public SqliteParameterBinder AddBool(string name, bool value)
    {
        _command.Parameters.AddWithValue(name, value ? 1 : 0);
        return this;
    }

    public SqliteParameterBinder AddBool(string name, bool? value)
    {
        _command.Parameters.AddWithValue(
            name,
            value.HasValue ? (value.Value ? 1 : 0) : DBNull.Value
        );
        return this;
    }

    public SqliteParameterBinder AddDateTime(string name, DateTime value)
    {
        // The "O" format keeps full sub-second precision and the kind marker: a trailing Z for
        // UTC, an offset for local time, and none for unspecified. Stored text can therefore be
        // parsed back to the same value and kind.
        _command.Parameters.AddWithValue(name, value.ToString("O"));
        return this;
    }

    public SqliteParameterBinder AddDateTime(string name, DateTime? value)
    {
        _command.Parameters.AddWithValue(
            name,
            value.HasValue ? value.Value.ToString("O") : DBNull.Value
        );
        return this;
    }

    public SqliteParameterBinder Add(string name, byte[]? value)
    {
        _command.Parameters.AddWithValue(name, value ?? (object)DBNull.Value);
        return this;
    }
}
