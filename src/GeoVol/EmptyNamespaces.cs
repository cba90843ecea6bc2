// Namespaces that GeoVol files import but take nothing from yet.
namespace ZenroZo.GeoVol.UI { }
namespace ZenroZo.GeoVol.Workers { }
namespace ZenroZo.Core { }
