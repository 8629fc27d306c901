// A namespace that ThumbnailKey, ThumbnailRequest and ThumbnailResult import and that holds no type.
namespace WeltaVio.Data.Models { }
