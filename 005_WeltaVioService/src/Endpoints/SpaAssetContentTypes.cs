using Microsoft.AspNetCore.StaticFiles;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Content types for the web client's files: the framework's extension map plus the Blazor
/// WebAssembly payload types it lacks; anything unknown is served as <c>application/octet-stream</c>.
/// </summary>
internal static class SpaAssetContentTypes
{
    private static readonly FileExtensionContentTypeProvider Provider = CreateProvider();

    public static string Resolve(string path)
        => Provider.TryGetContentType(path, out var contentType) ? contentType : "application/octet-stream";

    private static FileExtensionContentTypeProvider CreateProvider()
    {
        var provider = new FileExtensionContentTypeProvider();
        provider.Mappings[".wasm"] = "application/wasm";
        provider.Mappings[".webcil"] = "application/octet-stream";
        provider.Mappings[".dll"] = "application/octet-stream";
        provider.Mappings[".pdb"] = "application/octet-stream";
        provider.Mappings[".dat"] = "application/octet-stream";
        provider.Mappings[".blat"] = "application/octet-stream";
        provider.Mappings[".json"] = "application/json";
        provider.Mappings[".mjs"] = "text/javascript";
        provider.Mappings[".js"] = "text/javascript";
        return provider;
    }
}
