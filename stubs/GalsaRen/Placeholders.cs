// Stand-in for viewer engine namespaces the provider imports but takes nothing from
// (Zallara.GalsaRen.Api, .ProviderApi, .DomPersist, .Provider.Api): each only has to exist.
namespace Zallara.GalsaRen.Api
{
    internal static class Placeholder { }
}

namespace Zallara.GalsaRen.ProviderApi
{
    internal static class Placeholder { }
}

namespace Zallara.GalsaRen.DomPersist
{
    internal static class Placeholder { }
}

namespace Zallara.GalsaRen.Provider.Api
{
    internal static class Placeholder { }
}
