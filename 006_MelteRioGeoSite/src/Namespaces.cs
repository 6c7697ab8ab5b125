// Namespaces that the core's files name in a using directive and that no file of the first commit declares.
namespace MelteRio.GeoSite.Ui { }
namespace MelteRio.GeoSite.UI.ViewModels { }
namespace MelteRio.GeoSite.Services.Infrastructure { }
namespace MelteRio.GeoSite.Documentation { }
namespace MelteRio.GeoSite.Commands { }
