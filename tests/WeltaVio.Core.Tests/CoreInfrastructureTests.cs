/*
 * Tests three core helpers. An environment override moves the data storage root while shared files
 * stay outside it. Atomic writes replace a whole file without leaving temporaries. Phone numbers
 * gain +1 only when they carry no other country code.
 */
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Utilities;

namespace WeltaVio.Core.Tests;

public class CoreInfrastructureTests
{
    [Fact]
    public void Storage_root_override_places_data_files_beneath_it()
    {
        var root = Path.Combine(Path.GetTempPath(), "weltavio-root-" + Guid.NewGuid().ToString("N"));
        // The original value is restored in finally so later tests see the same environment.
        var before = Environment.GetEnvironmentVariable("WeltaVio_STORAGE_ROOT");
        Environment.SetEnvironmentVariable("WeltaVio_STORAGE_ROOT", root);
        try
        {
            Assert.Equal(root, StorageRoot.Resolve());
            Assert.StartsWith(root, WeltaVioPaths.DataFile("Databases"));
            Assert.EndsWith(Path.Combine("Databases"), WeltaVioPaths.DataFile("Databases"));
            // Shared files such as the service config must not move under the data root override.
            Assert.DoesNotContain(root, WeltaVioPaths.SharedFile("service.config.json"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WeltaVio_STORAGE_ROOT", before);
        }
    }

    [Fact]
    public async Task Atomic_write_replaces_the_whole_file_and_leaves_no_temporary()
    {
        var dir = Path.Combine(Path.GetTempPath(), "weltavio-atomic-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "nested", "settings.json");
        var writer = new AtomicFileWriter();

        // The first text is longer than the second, so a leftover tail would show if the file were
        // not replaced whole; the nested directory does not exist before this write.
        await writer.WriteAllTextAsync(path, "{\"first\":true, \"padding\":\"xxxxxxxxxxxxxxxx\"}");
        await writer.WriteAllTextAsync(path, "{}");

        Assert.Equal("{}", await File.ReadAllTextAsync(path));
        // Exactly one file in the directory shows that no temporary file was left behind.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public void Phone_numbers_get_plus_one_only_without_another_country_code()
    {
        // A number with +1 or with no country code becomes "+1 (555) 123-4567", while +49 keeps
        // its own code with the remaining digits joined.
        Assert.Equal("+1 (555) 123-4567", PhoneNumberFormatter.Format("+1 555 123 4567"));
        Assert.Equal("+1 (555) 123-4567", PhoneNumberFormatter.Format("(555) 123-4567"));
        Assert.Equal("+49 30123456", PhoneNumberFormatter.Format("+49 30 123456"));
    }
}
