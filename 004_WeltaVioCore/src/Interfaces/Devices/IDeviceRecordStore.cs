using System;
using System.Collections.Generic;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Service-owned durable store of device records — one live unit per device. The store is pure
/// local persistence.
/// </summary>
public interface IDeviceRecordStore
{
    /// <summary>Raised after a mutation actually changed the stored records or their enrichment.</summary>
    event EventHandler RecordsChanged;

    /// <returns>The record for <paramref name="udid"/>, or <c>null</c> when absent.</returns>
    DeviceRecord? TryGet(string udid);

    /// <returns>Every record.</returns>
    IReadOnlyList<DeviceRecord> GetAll();

    /// <summary>Inserts or replaces the record.</summary>
    void Upsert(DeviceRecord record);

    /// <summary>
    /// Inserts or replaces the record without broadcasting <see cref="RecordsChanged"/>.
    /// </summary>
    /// <param name="record">The record to store.</param>
    void UpsertSilent(DeviceRecord record);

    /// <summary>Sets the trust state of the record for <paramref name="udid"/>.</summary>
    void SetTrust(string udid, TrustState trust);

    /// <returns><c>false</c> when no record existed for <paramref name="udid"/>.</returns>
    bool Remove(string udid);

    /// <returns>The number of records removed.</returns>
    int Clear();
}
