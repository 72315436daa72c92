/*
 * Exposes one entry point that initializes the native framework.
 */
using BridaVan.AgentOS.Interop; 

namespace BridaVan.AgentOS.Api;

public static class Runtime
{
    public static void Initialize()
    {
        NativeApi.FrameworkInitialize();
    }
}
