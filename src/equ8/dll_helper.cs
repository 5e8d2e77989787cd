/*
 * Loads a native library and turns one of its exported functions into a managed delegate. It uses
 * Win32 LoadLibrary and GetProcAddress or libdl dlopen and dlsym, chosen by the reported OS
 * platform. Any failure throws.
 */
using System;
using System.Runtime.InteropServices;

namespace equ8
{
    public class dll_helper
    {
        [DllImport("kernel32")]
        private static extern IntPtr GetProcAddress(IntPtr module, string function);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string filename);

        /// <summary>
        /// Asks dlopen to resolve every undefined symbol at load time rather than on first call.
        /// </summary>
        private const int RTLD_NOW = 2;

        [DllImport("libdl.so")]
        private static extern IntPtr dlopen(String filename, int flags);

        [DllImport("libdl.so")]
        private static extern IntPtr dlsym(IntPtr handle, String symbol);

        public static bool is_windows()
        {
            // Anything that is neither Unix nor MacOSX counts as Windows; on MacOSX both checks
            // are false, so loading throws.
            return (Environment.OSVersion.Platform != PlatformID.Unix) && (Environment.OSVersion.Platform != PlatformID.MacOSX);
        }

        public static bool is_linux()
        {
            return Environment.OSVersion.Platform == PlatformID.Unix;
        }

        private static IntPtr load_library(string filename)
        {
            IntPtr module;
            if (is_windows())
                module = LoadLibrary(filename);
            else if (is_linux())
                module = dlopen(filename, RTLD_NOW);
            else
                throw new Exception("Unsupported OS platform (loadlib).");

            if (IntPtr.Zero == module)
                throw new Exception("Failed to load module");
            return module;
        }        

        private static IntPtr get_sym(IntPtr mod, string function)
        {
            IntPtr ptr;
            if (is_windows())
                ptr = GetProcAddress(mod, function);
            else if (is_linux())
                ptr = dlsym(mod, function);
            else
                throw new Exception("Unsupported OS platform (getsym).");

            if (IntPtr.Zero == ptr)
                throw new Exception("Failed to resolve symbol " + function);
            return ptr;            
        }        

        /// <summary>
        /// T must be a delegate type matching the native signature. The cast goes through object
        /// because C# allows no direct conversion from Delegate to an unconstrained type parameter.
        /// Each call loads the library by name again.
        /// </summary>
        public static T resolve<T>(string filename, string function)
        {           
            var sym = get_sym(load_library(filename), function);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(sym, typeof(T));
        }
    }
}
