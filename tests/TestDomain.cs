using System;
using System.IO;
using System.Reflection;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace WELLELIN.Tests
{
    static class TestDomain
    {
        /// <summary>
        /// Consts builds its paths on BaseDirectory ending with a separator, as it does for the
        /// launcher's own domain; Mono gives xunit's test domain a base without one.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void EndBaseDirectoryWithASeparator()
        {
            var domain = AppDomain.CurrentDomain;
            var setup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(domain) as AppDomainSetup;
            if (setup != null && !domain.BaseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                setup.ApplicationBase = domain.BaseDirectory + Path.DirectorySeparatorChar;
            }
        }
    }
}
