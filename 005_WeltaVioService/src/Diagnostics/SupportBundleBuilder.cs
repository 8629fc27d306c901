/*
 * Sources picks the files to pack and their order, and Build walks that list, sharing one byte
 * budget across files, so files earlier in the list keep more of their content when the budget is
 * tight. For each file, AddRedacted reads the newest part and runs every line through the
 * redactor. Build then closes the zip with a manifest that lists the included files, the files
 * left out and how many of each redaction kind were made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.Service.Diagnostics
{
    /// <summary>
    /// Packs the service, shell and web-app logs into one zip, each line passed through the redactor
    /// before it is written, with a manifest of what was included, left out and replaced.
    /// </summary>
    public static class SupportBundleBuilder
    {
        /// <summary>
        /// 20 × 1048576 bytes, so 20 MB shared by all sources together, not a limit per file.
        /// </summary>
        public const long MaxSourceBytes = 20971520L;
        public const string ManifestEntryName = "manifest.txt";
        public const string UpdaterLogFileName = "updater.log";
        private const string ServiceArchivePrefix = "service_";

        /// <summary>
        /// The files that go into a bundle, most important first: the newest diagnostics report, the bootstrap
        /// file, the shell and updater logs, the web-app log, the live service log and its archives, newest first.
        /// Only files that exist are listed, each once.
        /// </summary>
        public static List<string> Sources(string logDirectory, string shellLogDirectory, string bootstrapPath, IEnumerable<string> reportDirectories)
        {
            var candidates = new List<string>();

            // Only the single newest report across all existing report directories is taken;
            // directories that don't exist are skipped.
            string latestReport = reportDirectories
                .Where(Directory.Exists)
                .SelectMany(directory => Directory.EnumerateFiles(directory, "diagnostics-*.txt"))
                .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                .FirstOrDefault();

            if (latestReport != null)
            {
                candidates.Add(latestReport);
            }

            // Added without a check; the File.Exists filter at the end drops any path that isn't
            // there.
            candidates.Add(bootstrapPath);
            candidates.Add(Path.Combine(shellLogDirectory, StoragePathInventory.ShellLogFileName));
            candidates.Add(Path.Combine(shellLogDirectory, UpdaterLogFileName));
            candidates.Add(Path.Combine(logDirectory, StoragePathInventory.WebAppClientLogFileName));
            candidates.Add(Path.Combine(logDirectory, StoragePathInventory.ServiceLogFileName));

            // The pattern "service_*.log" does not match the live service.log added just above, so
            // that file is not listed twice.
            if (Directory.Exists(logDirectory))
            {
                candidates.AddRange(Directory
                    .EnumerateFiles(logDirectory, ServiceArchivePrefix + "*.log")
                    .OrderByDescending(path => File.GetLastWriteTimeUtc(path)));
            }

            // Distinct keeps the first occurrence, so the priority order built above survives the
            // removal of duplicate paths.
            return candidates
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Writes the bundle into <paramref name="outputDirectory"/>. Each file keeps only its most recent part
        /// once the shared byte budget runs short; a file name already added is not added again. A bundle that
        /// fails part-way is deleted.
        /// </summary>
        public static SaveSupportBundleResponse Build(IReadOnlyList<string> sources, SupportBundleRedactor redactor, string outputDirectory, DateTime nowUtc, long maxSourceBytes = MaxSourceBytes)
        {
            Directory.CreateDirectory(outputDirectory);

            string bundlePath = Path.Combine(outputDirectory, $"support-bundle-{nowUtc:yyyyMMdd-HHmmss-fff}.zip");
            var response = new SaveSupportBundleResponse { Success = true, BundlePath = bundlePath };

            try
            {
                using (ZipArchive zip = ZipFile.Open(bundlePath, ZipArchiveMode.Create))
                {
                    long remainingBytes = maxSourceBytes;
                    var addedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (string source in sources)
                    {
                        string name = Path.GetFileName(source);

                        // Duplicates are matched by file name alone, since both zip entries would
                        // have the same name; a second app.log from another directory is skipped
                        // without being recorded in the manifest.
                        if (!addedNames.Add(name))
                        {
                            continue;
                        }

                        // Once the budget is spent, each remaining file is still named in the
                        // manifest as left out, rather than silently dropped.
                        if (remainingBytes <= 0L)
                        {
                            response.OmittedFiles.Add(name + " (size limit reached)");
                            continue;
                        }

                        try
                        {
                            (long bytesIncluded, long totalBytes) = AddRedacted(zip, source, name, remainingBytes, redactor);
                            // Example: with 20 MB remaining, a 5 MB file fits whole and leaves 15
                            // MB; a 30 MB file after it gets its last 15 MB, is listed as "(last
                            // 15 MB of 30 MB)", and the remaining budget drops to zero.
                            remainingBytes -= bytesIncluded;
                            response.IncludedFiles.Add(bytesIncluded < totalBytes
                                ? $"{name} (last {Megabytes(bytesIncluded)} of {Megabytes(totalBytes)})"
                                : name);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            response.OmittedFiles.Add(name + " (could not be read)");
                        }
                    }

                    // The counts are copied after every file has been redacted, so the response
                    // holds its own snapshot that later changes to the redactor don't affect.
                    response.Redactions = new Dictionary<SupportBundleRedaction, int>(redactor.Counts);
                    WriteEntry(zip, ManifestEntryName, Manifest(response, nowUtc));
                }
            }
            catch
            {
                // The using block has already disposed the zip at this point, so its handle is
                // closed before the partial bundle is deleted.
                File.Delete(bundlePath);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Adds the last <paramref name="maxBytes"/> of the file, starting at a whole line, with every line
        /// redacted. Returns the bytes read and the file's full length.
        /// </summary>
        private static (long BytesRead, long Length) AddRedacted(ZipArchive zip, string source, string name, long maxBytes, SupportBundleRedactor redactor)
        {
            using (var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long length = stream.Length;
                // Example: a 30 MB file with 15 MB allowed starts reading at the 15 MB offset; a
                // file within the limit starts at 0.
                long start = Math.Max(0L, length - maxBytes);
                stream.Seek(start, SeekOrigin.Begin);

                byte[] buffer = new byte[length - start];
                // If the file shrank after its length was taken, fewer bytes come back, and only
                // the bytes actually read are decoded.
                int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
                string text = Encoding.UTF8.GetString(buffer, 0, read);

                if (start > 0L)
                {
                    // The cut lands mid-line; drop the partial first line.
                    int firstBreak = text.IndexOf('\n');

                    // If the tail holds no line break at all, it is kept whole.
                    if (firstBreak >= 0)
                    {
                        text = text.Substring(firstBreak + 1);
                    }
                }

                var builder = new StringBuilder(text.Length);

                // Trailing breaks are trimmed so no empty last line is added, and each line has
                // its '\r' stripped, so LF and CRLF input both come out as CRLF; an empty file
                // yields a single CRLF.
                foreach (string line in text.TrimEnd('\r', '\n').Split('\n', StringSplitOptions.None))
                {
                    builder.Append(redactor.Redact(line.TrimEnd('\r'))).Append("\r\n");
                }

                WriteEntry(zip, name, builder.ToString());
                // The bytes read still include the partial first line that was dropped, so the
                // budget is charged for those bytes too.
                return (read, length);
            }
        }

        private static void WriteEntry(ZipArchive zip, string name, string content)
        {
            // In create mode, the zip allows only one open entry at a time, so the writer must be
            // disposed before the next entry is made; the encoding writes no byte-order mark.
            using (var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }

        private static string Manifest(SaveSupportBundleResponse response, DateTime nowUtc)
        {
            StringBuilder builder = new StringBuilder()
                .AppendLine("WeltaVio support bundle")
                .AppendLine($"Created {nowUtc:yyyy-MM-dd HH:mm:ss} UTC")
                .AppendLine("Phone numbers, email addresses, user folders, contact, account and device names, device IDs")
                .AppendLine("and network addresses were replaced in every file before it was added.")
                .AppendLine()
                .AppendLine("Files:");

            foreach (string included in response.IncludedFiles)
            {
                builder.AppendLine($"  {included}");
            }

            if (response.OmittedFiles.Count > 0)
            {
                builder.AppendLine().AppendLine("Left out:");

                foreach (string omitted in response.OmittedFiles)
                {
                    builder.AppendLine($"  {omitted}");
                }
            }

            builder.AppendLine().AppendLine("Replaced:");

            // Every redaction kind is listed, with 0 for any kind that never occurred.
            foreach (SupportBundleRedaction kind in Enum.GetValues<SupportBundleRedaction>())
            {
                builder.AppendLine($"  {kind}: {response.Redactions.GetValueOrDefault(kind)}");
            }

            return builder.ToString();
        }

        private static string Megabytes(long bytes)
        {
            // Example: 15728640 bytes gives "15 MB", and 1572864 bytes gives "1.5 MB".
            return $"{bytes / 1048576.0:0.#} MB";
        }
    }
}
