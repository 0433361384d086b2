using System.Runtime.CompilerServices;

namespace TestPanel.Tests
{
    /// <summary>
    /// Mono's WCF finds a configured contract by scanning the loaded assemblies' types; LibTestPanel's
    /// types (WPF controls) cannot be listed under Mono, so the contract assemblies are loaded
    /// first, when this test assembly loads.
    /// </summary>
    internal static class ServiceContracts
    {
        [ModuleInitializer]
        internal static void Load()
        {
            RuntimeHelpers.RunClassConstructor(typeof(MelviRix.FileService.IFileService).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(MelviRix.TestServer.ITestService).TypeHandle);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
