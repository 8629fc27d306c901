// The namespace that Diagnostics/DeviceIdentityReport.cs imports; its types are named in doc comments only.
namespace WeltaVio.Devices.Contracts.Inspection
{
}
