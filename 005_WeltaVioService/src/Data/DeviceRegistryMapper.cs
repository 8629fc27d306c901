/*
 * Translates between DeviceRegistration objects and SQLite rows. AddParameters binds every
 * placeholder the upsert uses, and ReadDeviceRegistration builds an object from a row returned by
 * either select. Nullable identity fields and LastBackupTime are bound as DBNull so the COALESCE
 * logic sees real NULLs.
 */
using WeltaVio.Core.Models;
using WeltaVio.Service.Extensions;
using Microsoft.Data.Sqlite;
using System;

namespace WeltaVio.Service.Data;

internal static class DeviceRegistryMapper
{
    /// <summary>
    /// Columns declared NOT NULL are read with GetRequired and nullable ones with Get, matching the
    /// schema. AutoBackupEnabled is read as a bool from the stored 1/0.
    /// </summary>
    public static DeviceRegistration ReadDeviceRegistration(SqliteDataReader reader)
    {
        return new DeviceRegistration
        {
            DeviceUdid = reader.GetRequired<string>("DeviceUdid"),
            OwnerUsername = reader.GetRequired<string>("OwnerUsername"),
            OwnerSid = reader.GetRequired<string>("OwnerSid"),
            BackupPath = reader.GetRequired<string>("BackupPath"),
            DeviceName = reader.Get<string?>("DeviceName"),
            DeviceModel = reader.Get<string?>("DeviceModel"),
            ProductVersion = reader.Get<string?>("ProductVersion"),
            AutoBackupEnabled = reader.GetRequired<bool>("AutoBackupEnabled"),
            LastBackupTime = reader.Get<DateTime?>("LastBackupTime"),
            CreatedAt = reader.GetRequired<DateTime>("CreatedAt"),
            UpdatedAt = reader.GetRequired<DateTime>("UpdatedAt")
        };
    }

    /// <summary>
    /// Binds all eleven parameters UpsertSql expects. The names must match that statement exactly,
    /// and timestamps go out in the shared "O" format.
    /// </summary>
    public static void AddParameters(SqliteCommand command, DeviceRegistration registration)
    {
        command.Parameters.AddWithValue("@DeviceUdid", registration.DeviceUdid);
        command.Parameters.AddWithValue("@OwnerUsername", registration.OwnerUsername);
        command.Parameters.AddWithValue("@OwnerSid", registration.OwnerSid);
        command.Parameters.AddWithValue("@BackupPath", registration.BackupPath);
        command.Parameters.AddWithValue("@DeviceName", (object?)registration.DeviceName ?? DBNull.Value);
        command.Parameters.AddWithValue("@DeviceModel", (object?)registration.DeviceModel ?? DBNull.Value);
        command.Parameters.AddWithValue("@ProductVersion", (object?)registration.ProductVersion ?? DBNull.Value);
        command.Parameters.AddWithValue("@AutoBackupEnabled", registration.AutoBackupEnabled ? DeviceRegistryConstants.BooleanTrue : DeviceRegistryConstants.BooleanFalse);
        // A null LastBackupTime short-circuits the ToString call, so it is stored as NULL rather
        // than as empty text.
        command.Parameters.AddWithValue("@LastBackupTime", (object?)registration.LastBackupTime?.ToString(DeviceRegistryConstants.DateTimeFormat) ?? DBNull.Value);
        command.Parameters.AddWithValue("@CreatedAt", registration.CreatedAt.ToString(DeviceRegistryConstants.DateTimeFormat));
        command.Parameters.AddWithValue("@UpdatedAt", registration.UpdatedAt.ToString(DeviceRegistryConstants.DateTimeFormat));
    }
}
