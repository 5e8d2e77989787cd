/*
 * Wraps a native updater library. load resolves its eight exported functions into static delegate
 * fields and sets is_loaded. Every other method checks that flag first and returns
 * not_initialized, or for abort_update does nothing, instead of calling native code. So load must
 * succeed before init, update, launch_game or the rest do any work. Native results arrive as
 * unsigned integers cast to equ8_ud_err, and log and progress messages come back through
 * caller-supplied delegates.
 */
using System;
using System.Runtime.InteropServices;

namespace equ8
{
    public class updater
    {
        /// <summary>
        /// Values must line up with the native numeric codes: success is 0 and each later member is
        /// one higher in declaration order, so inserting or reordering members changes what a
        /// returned code means.
        /// </summary>
        public enum equ8_ud_err
        {
            success = 0,
            not_initialized,
            not_prepared,
            require_admin,
            no_game_binary,
            user_aborted,
            unknown_game_arch,
            cant_bootstrap,
            no_dl_metafile,
            no_dl_file,
            csum_mismatch,
            bad_config,
            bad_title_data,
            already_running,
            cant_create_events,
            missing_title,
            no_servers_in_conf,
            fail_create_tmpdir,
            fail_create_tmpfile,
            no_inst_file,
            unable_to_install,
            agent_not_launched,
            game_not_launched,
            runtime,
            unable_to_uninstall,
            game_already_running,
            crashdump_available
        };

        /// <summary>
        /// Stage passed as the first argument of progress_callback, numbered from 0 in the same
        /// way.
        /// </summary>
        public enum equ8_ud_state
        {
            none = 0,
            connecting,
            checking_updates,
            downloading,
            validating,
            installing
        };

        /// <summary>
        /// Native code holds only a function pointer to a marshaled delegate. The caller must keep
        /// its own reference alive for as long as the library may call it, or the garbage collector
        /// can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void log_callback(string msg);

        /// <summary>
        /// Carries the stage, a target name, and current and total byte counts both for that target
        /// and for the whole run.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void progress_callback(updater.equ8_ud_state state, string target, ulong target_curr_bytes, ulong target_total_bytes, ulong overall_curr_bytes, ulong overall_total_bytes, IntPtr user);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint equ8_updater_init(string config_override, log_callback cb, uint flags);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint equ8_updater_update(progress_callback cb, IntPtr user);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void equ8_updater_abort_update();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint equ8_updater_launch_game(int num_args, string[] arguments);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint equ8_updater_uninstall();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint equ8_updater_crashdump_status();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint equ8_updater_crashdump_allow_upload();
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr equ8_updater_get_last_error_string();

        static equ8_updater_init ptr_equ8_updater_init;
        static equ8_updater_update ptr_equ8_updater_update;
        static equ8_updater_abort_update ptr_equ8_updater_abort_update;
        static equ8_updater_launch_game ptr_equ8_updater_launch_game;
        static equ8_updater_uninstall ptr_equ8_updater_uninstall;
        static equ8_updater_crashdump_status ptr_equ8_updater_crashdump_status;
        static equ8_updater_crashdump_allow_upload ptr_equ8_updater_crashdump_allow_upload;
        static equ8_updater_get_last_error_string ptr_equ8_updater_get_last_error_string;

        /// <summary>
        /// Set only after all eight symbols resolve; every wrapper reads it to guard its native
        /// call.
        /// </summary>
        static bool is_loaded = false;

        public static updater.equ8_ud_err load(string update_dll)
        {
            string dll_name;

            // Without an explicit path, the library name follows process bitness, so a 64-bit
            // process loads the x64 build.
            if (update_dll == null)
                dll_name = Environment.Is64BitProcess ? "updater.x64.equ8.dll" : "updater.x86.equ8.dll";
            else
                dll_name = update_dll;

            try
            {
                ptr_equ8_updater_init = dll_helper.resolve<equ8_updater_init>(dll_name, "equ8_updater_init");
                ptr_equ8_updater_update = dll_helper.resolve<equ8_updater_update>(dll_name, "equ8_updater_update");
                ptr_equ8_updater_abort_update = dll_helper.resolve<equ8_updater_abort_update>(dll_name, "equ8_updater_abort_update");
                ptr_equ8_updater_launch_game = dll_helper.resolve<equ8_updater_launch_game>(dll_name, "equ8_updater_launch_game");
                ptr_equ8_updater_uninstall = dll_helper.resolve<equ8_updater_uninstall>(dll_name, "equ8_updater_uninstall");
                ptr_equ8_updater_crashdump_status = dll_helper.resolve<equ8_updater_crashdump_status>(dll_name, "equ8_updater_crashdump_status");
                ptr_equ8_updater_crashdump_allow_upload = dll_helper.resolve<equ8_updater_crashdump_allow_upload>(dll_name, "equ8_updater_crashdump_allow_upload");
                ptr_equ8_updater_get_last_error_string = dll_helper.resolve<equ8_updater_get_last_error_string>(dll_name, "equ8_updater_get_last_error_string");                
            }
            catch (Exception)
            {
                // Any load or lookup failure, including a missing export, is reported as
                // not_initialized and leaves is_loaded unchanged.
                return equ8_ud_err.not_initialized;
            }

            is_loaded = true;
            return equ8_ud_err.success;
        }

        public static equ8_ud_err init(string config_override, log_callback cb, uint flags)
        {
            if (!is_loaded)
                return equ8_ud_err.not_initialized;

            // The native return value is cast without a range check, so a code outside the enum
            // comes back as an unnamed equ8_ud_err value.
            return (equ8_ud_err)ptr_equ8_updater_init(config_override, cb, flags);
        }

        public static equ8_ud_err update(progress_callback cb, IntPtr user)
        {
            if (!is_loaded)
                return equ8_ud_err.not_initialized;

            return (equ8_ud_err)ptr_equ8_updater_update(cb, user);
        }

        public static void abort_update()
        {
            if (!is_loaded)
                return;

            ptr_equ8_updater_abort_update();
        }

        public static equ8_ud_err launch_game(string[] arguments)
        {
            if (!is_loaded)
                return equ8_ud_err.not_initialized;

            // A null list becomes an empty array, so the native side receives a count of 0 and a
            // valid array.
            if (arguments == null)
                arguments = new string[0];

            return (equ8_ud_err)ptr_equ8_updater_launch_game(arguments.Length, arguments);
        }

        public static equ8_ud_err crashdump_status()
        {
            if (!is_loaded)
                return equ8_ud_err.not_initialized;

            return (equ8_ud_err)ptr_equ8_updater_crashdump_status();
        }

        public static equ8_ud_err crashdump_allow_upload()
        {
            if (!is_loaded)
                return equ8_ud_err.not_initialized;

            return (equ8_ud_err)ptr_equ8_updater_crashdump_allow_upload();
        }

         public static equ8_ud_err uninstall()
        {
            if (!is_loaded)
                return equ8_ud_err.not_initialized;

            return (equ8_ud_err)ptr_equ8_updater_uninstall();
        }        

        public static string get_last_error_string()
        {
            if (!is_loaded)
                return "Not initialized";

            // Reads a null-terminated ANSI string from the returned pointer. PtrToStringAnsi
            // yields null for a zero pointer, and the memory is not freed here.
            return Marshal.PtrToStringAnsi(ptr_equ8_updater_get_last_error_string());
        }
    }
}
