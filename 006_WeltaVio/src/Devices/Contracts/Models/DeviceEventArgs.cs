/*
 * EventArgs subclass that hands one Device to event handlers.
 */
#pragma warning disable CA1716

namespace WeltaVio.Devices.Contracts.Models
{

    public class DeviceEventArgs: EventArgs
    {
        public Device Device { get; set; }
    }
}
