// Namespaces that files import but that hold no type of this assembly.
namespace WeltaVio.App.Client.Transfers { }
namespace WeltaVio.App.Client.Presentation { }
