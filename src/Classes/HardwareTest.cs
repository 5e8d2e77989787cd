/*
 * Runs hardware checks and shows dialogs: AVX support first, then physical RAM and total video
 * memory against minimum and recommended sizes in megabytes. Each memory test returns ERROR,
 * WARNING or OK and stores the measured amount in a static field. CheckMemory reads those fields
 * into its message, so the tests must run first. Cancel in a dialog releases the process mutex and
 * exits with code 100 for AVX or 1 for memory.
 */
using System.Windows;
using System.Management;
using System.Runtime.InteropServices;
using System;

namespace WELLELIN.Classes;

public class HardwareTest
{
    [DllImport ("kernel32.dll")]
    private extern static long GetEnabledXStateFeatures();

    private enum HWState
    {
        ERROR,
        WARNING,
        OK
    }

    private static HWState TestRAM(ulong min, ulong recommended)
    {
        var PC = new Microsoft.VisualBasic.Devices.ComputerInfo();
        // Integer division truncates, so 8 GiB gives 8192 and 7.9 GiB gives 8089.
        var amount = PC.TotalPhysicalMemory / 1048576; // 1048576 is megabytes

        _ramAmount = amount;

        // With the values from Check (3072 minimum, 7168 recommended), 2048 is ERROR, 6144 is
        // WARNING and 8192 is OK. The comparisons are strict, so exactly 7168 is OK.
        if (amount < min)
        {
            return HWState.ERROR;
        }
        else if (amount < recommended)
        {
            return HWState.WARNING;
        }

        return HWState.OK;
    }

    private static ulong _ramAmount = 0;
    
    private static HWState TestVRAM(ulong min, ulong recommended)
    {
        uint videoCardTotal = 0;

        using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_VideoController");
        using ManagementObjectCollection videoCards = searcher.Get();
        foreach (ManagementObject videoCard in videoCards)
        {
            using ManagementObject adapter = videoCard;
            // The value is kept only if it is boxed as a uint, so an adapter without a readable
            // size adds nothing. Each adapter's size is truncated to whole megabytes before the
            // sizes are summed.
            var adapterRam = videoCard.Properties["AdapterRAM"].Value as uint?;
            if (adapterRam.HasValue)
            {
                videoCardTotal += adapterRam.Value / 1048576;
            }
        }

        _vramAmount = videoCardTotal;

        if (videoCardTotal < min)
        {
            return HWState.ERROR;
        }
        else if (videoCardTotal < recommended)
        {
            return HWState.WARNING;
        }

        return HWState.OK;
    }

    private static uint _vramAmount = 0;
    

    private static bool HasAvxSupport()
    {
        try
        {
            var flags = GetEnabledXStateFeatures();
            // Only the bit with value 4 in the returned mask is tested. Any exception from the
            // call also counts as no support.
            if ((flags & 4) == 4)
                return true;
        }
        catch (Exception)
        {
        }

        return false;
    }

    public static void Check()
    {
        if (!HasAvxSupport())
        {
            string message = Localization.HW_LACK_AVX;
            string message2 = Localization.CAN_NOT_RUN_DU;
            // On OK the checks continue past this dialog.
            if (MessageBoxResult.Cancel == MessageBox.Show(message + "\n" + message2, "Dual Universe - " + Localization.TITLE_AVX_SUPPORT, MessageBoxButton.OKCancel, MessageBoxImage.Warning))
            {
                Processes.ReleaseMutex();
                Environment.Exit(100);
            }
        }

        // The thresholds in megabytes are 3072 minimum and 7168 recommended for RAM, and 1024 and
        // 2048 for VRAM.
        HWState ramResult = TestRAM(3 * 1024, 7 * 1024);
        HWState vramResult = TestVRAM(1 * 1024, 2 * 1024);

        CheckMemory(ramResult, vramResult);
    }

    private static void CheckMemory(HWState ramResult, HWState vramResult)
    {
        // No dialog is shown when both tests pass.
        if (ramResult == HWState.OK && vramResult == HWState.OK)
        {
            return;
        }

        string message = "";
        bool crash = false;

        MessageBoxButton button = MessageBoxButton.OK;
        MessageBoxImage image = MessageBoxImage.Warning;

        string messageEnd = Localization.MAY_SLOW_DOWN;

        if(ramResult == HWState.WARNING)
        {
            message += Localization.YOU_HAVE_ONLY + " " + _ramAmount.ToString() + " " + Localization.MB_RAM + ".\n";
        }

        if (ramResult == HWState.ERROR)
        {
            message += Localization.YOU_HAVE_ONLY + " " + _ramAmount.ToString() + " " + Localization.MB_RAM + ".\n";

            crash = true;
        }

        if (vramResult == HWState.WARNING)
        {
            message += Localization.YOU_HAVE_ONLY + " " + _vramAmount.ToString() + " " + Localization.MB_VRAM + ".\n";
        }

        if (vramResult == HWState.ERROR)
        {
            message += Localization.YOU_HAVE_ONLY + " " + _vramAmount.ToString() + " " + Localization.MB_VRAM + ".\n";

            crash = true;
        }

        // Only an ERROR adds a Cancel button; warnings show OK alone, so a dialog with only
        // warnings can't exit the process. Example: a RAM WARNING with a VRAM ERROR lists both
        // amounts and ends with the crash text.
        if (crash)
        {
            messageEnd = Localization.MESSAGE_MAY_CRASH;
            button = MessageBoxButton.OKCancel;
            image = MessageBoxImage.Hand;
        }

        message += messageEnd;
        string title = "Dual Universe - " + Localization.TITLE_LOW_MEMORY;

        if (MessageBoxResult.Cancel == MessageBox.Show(message, title, button, image))
        {
            Processes.ReleaseMutex();
            Environment.Exit(1);
        }
    }
}
