// Stand-in for viewer engine namespaces the provider imports but takes nothing from
// (Zallara.GalsaRen.Api, .ProviderApi, .DomPersist, .Provider.Api): each only has to exist.
namespace Zallara.GalsaRen.Api
{
    public static class Placeholder { }
}

namespace Zallara.GalsaRen.ProviderApi
{
    public static class Placeholder { }
}

namespace Zallara.GalsaRen.DomPersist
{
    public static class Placeholder { }
}

namespace Zallara.GalsaRen.Provider.Api
{
    public static class Placeholder { }
}
