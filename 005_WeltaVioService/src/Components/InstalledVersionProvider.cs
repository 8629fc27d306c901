using Windows.ApplicationModel;

namespace WeltaVio.Service.Components;

public sealed class InstalledVersionProvider : IInstalledVersionProvider
{
    public string GetInstalledVersion()
    {
        try
        {
            // Package identity is WinRT; off Windows the process is unpackaged (and touching WinRT
            // there leaves a module whose finalizer ends the process).
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();
            // Package.Current throws when the process has no package identity, which sends control
            // to the fallback string.
            var v = Package.Current.Id.Version;
            return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
        }
        catch
        {
            return "1.1.41+1be2faee0b";
        }
    }
}
