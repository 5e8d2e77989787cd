/*
 * Wraps the equ8.updater API for the launcher. InitializeSDK loads the updater library and
 * initializes it, UpdateSDK runs an update and passes its progress to the caller, and LaunchGame
 * starts the game through the same API. During UpdateSDK, progress_callback turns each report into
 * a percentage and an UpdateStatus through to_status. It then sends them to one of the two
 * delegates that UpdateSDK stored from its arguments. Load, init and update failures are logged
 * and thrown, while the need for admin rights and a user abort come back as enum values.
 */
using System;
using System.Reflection;
using System.IO;

namespace WELLELIN.Classes;

public class AntiCheat
{
  public enum InitResult
  {
    Success,
    RequireAdmin
  }

  public enum UpdateResult
  {
    Success,
    Aborted
  }

  /// <summary>
  /// UpdateSDK sets these just before the update starts. progress_callback invokes them without a
  /// null check, so they must be assigned before any report arrives.
  /// </summary>
  private Action<UpdateStatus, int> _onProgress;
  private Action<UpdateStatus, DownloadStats> _onDownloadProgress;

  public UpdateStatus to_status(equ8.updater.equ8_ud_state state)
  {
    switch (state)
    {
      case equ8.updater.equ8_ud_state.none: return UpdateStatus.Cleaning;
      case equ8.updater.equ8_ud_state.connecting: return UpdateStatus.Connecting;
      case equ8.updater.equ8_ud_state.checking_updates: return UpdateStatus.Fetching;
      case equ8.updater.equ8_ud_state.downloading: return UpdateStatus.Downloading;
      case equ8.updater.equ8_ud_state.validating: return UpdateStatus.Verifying;
      case equ8.updater.equ8_ud_state.installing: return UpdateStatus.Updating;
    }

    // Any state without a case above maps to Installing.
    return UpdateStatus.Installing;
  }

  public void progress_callback(equ8.updater.equ8_ud_state state,
                                string target,
                                ulong target_curr_bytes, ulong target_total_bytes,
                                ulong overall_curr_bytes, ulong overall_total_bytes,
                                System.IntPtr user)
  {
    // The percent stays at 100 when the total is zero, which avoids dividing by zero. Example: 512
    // of 2048 bytes gives 0.25 * 100 = 25. The int cast truncates, so 2047 of 2048 shows 99.
    var overall_percent = 100;
    if (overall_total_bytes > 0)
    {
      overall_percent = (int)((float)overall_curr_bytes / overall_total_bytes * 100f);
    }

    // Only the downloading state passes byte counts to the caller, and BytesPerSecond is always 0
    // here. Other states send just the status and the percent.
    if (state == equ8.updater.equ8_ud_state.downloading) {
      var stats = new DownloadStats();
      stats.DownloadedBytes = (long)overall_curr_bytes;
      stats.TotalBytes = (long)overall_total_bytes;
      stats.BytesPerSecond = 0;
      stats.Percent = overall_percent;
      _onDownloadProgress(to_status(state), stats);
    } else {
      _onProgress(to_status(state), overall_percent);
    }
   }

    public InitResult InitializeSDK(string customDir = null, string equ8Conf = null)
  {
    var bit64 = Environment.Is64BitProcess;
    var file = "updater.x64.equ8.dll";
    // The DLL is looked up in customDir when one is given, and otherwise next to the running
    // assembly.
    var dllPath = Path.Combine((customDir ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)), file);

    Logging.WriteLine(string.Format("Loading EQU8 SDK .dll from {0} (x64={1})", dllPath, bit64));

    var initResult = equ8.updater.load(dllPath);
    if (initResult != equ8.updater.equ8_ud_err.success)
    {
      var errMsg = string.Format("ERROR: Failed to load update DLL from {0} ({1})", dllPath, initResult);
      Logging.WriteLine(errMsg);
      throw new Exception(errMsg);
    }

    Logging.WriteLine("Initializing EQU8 SDK");

    initResult = equ8.updater.init("equ8_conf.json",
                                   (string msg) => { Logging.WriteLine("EQU8 - " + msg.Trim()); },
                                   0u);
    // The need for admin rights is returned as a result, not thrown. Every other code that is not
    // success throws below.
    if (equ8.updater.equ8_ud_err.require_admin == initResult)
    {
       return InitResult.RequireAdmin;
    }

    if (initResult != equ8.updater.equ8_ud_err.success)
    {
        var errMsg = string.Format("ERROR: Failed to initialize the update DLL ({0})", initResult);
        Logging.WriteLine(errMsg);
        throw new Exception(errMsg);
    }

    return InitResult.Success;
  }

  public UpdateResult UpdateSDK(Action<UpdateStatus, int> onProgress, Action<UpdateStatus, DownloadStats> onDownloadProgress)
  {
    _onProgress = onProgress;
    _onDownloadProgress = onDownloadProgress;

    // Each progress report goes through progress_callback, which uses the delegates stored above.
    equ8.updater.equ8_ud_err err = equ8.updater.update(new equ8.updater.progress_callback(this.progress_callback),
                                                       System.IntPtr.Zero);

    if (err != equ8.updater.equ8_ud_err.success)
    {
      // A user abort returns Aborted, and any other error is logged and thrown.
      if (equ8.updater.equ8_ud_err.user_aborted == err)
      {
          Logging.WriteLine(string.Format("Update was aborted by the user."));
          return UpdateResult.Aborted;
      }

      var errMsg = string.Format("ERROR: Update terminated pre-emptively ({0})", err);
      Logging.WriteLine(errMsg);
      throw new Exception(errMsg);
    }

    return UpdateResult.Success;
  }

  public static void LaunchGame(string[] arguments)
  {
      // A failure is only logged; nothing is thrown or returned to the caller.
      var err = equ8.updater.launch_game(arguments);
      if (err != equ8.updater.equ8_ud_err.success)
      {
          Logging.WriteLine(string.Format("ERROR: {0} while launching game through EQU8", err));
      }
  }
}
