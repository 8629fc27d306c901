namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// The one place the ffmpeg/ffprobe folder is chosen for FFMpegCore: the copy bundled beside the service
/// (<c>ffmpeg/bin</c>) when it is there, else the folder of <c>ffmpeg</c> on the PATH (Debian's package
/// installs it in /usr/bin), else the bundled folder, so the failure names where it was expected.
/// </summary>
public static class FFmpegLocator
{
    public static string ExecutableName(string tool) => OperatingSystem.IsWindows() ? tool + ".exe" : tool;

    public static string BinaryFolder()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "ffmpeg", "bin");
        if (File.Exists(Path.Combine(bundled, ExecutableName("ffmpeg"))))
            return bundled;

        var onPath = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(dir => File.Exists(Path.Combine(dir, ExecutableName("ffmpeg"))));
        return onPath ?? bundled;
    }
}
