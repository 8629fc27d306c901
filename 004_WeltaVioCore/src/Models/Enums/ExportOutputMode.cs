/*
 * Three output shapes; every later name aliases one, so parsing any yields SingleFile, BundleZip
 * or LooseFolder.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum ExportOutputMode
{
    SingleFile,
    BundleZip,
    LooseFolder,
    SinglePdf = SingleFile,
    Zip = BundleZip, BundledZip = BundleZip, ArchiveDownload = BundleZip, ChatBundle = BundleZip,
    Folder = LooseFolder, SeparateFiles = LooseFolder
}
