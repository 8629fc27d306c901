namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
///     Transport for mux-layer bytes.
/// </summary>
internal interface IMuxPipe : IDisposable
{
    /// <summary>
    ///     Reads up to <paramref name="buffer"/>.Length bytes and returns the
    ///     number of bytes read.
    /// </summary>
    int Read(byte[] buffer);

    /// <summary>
    ///     Writes a complete mux frame (header + payload).
    /// </summary>
    void Write(byte[] frame);
}
