/*
 * Defines the enumerations for launcher options and for update components, flow, messages, status
 * and steps; Option values arrive from JavaScript through JSCallbacks.SetOption.
 */
using System;

namespace WELLELIN.Classes
{
    public enum Option
    {
        CheckFileIntegrity,
    }

    public enum UpdateComponent
    {
        DotNet,
        Webview2,
        VCRedist,
        Launcher,
        Game,
        EQU8,
    }

    public enum UpdateFlow
    {
        Pursue,
        Wait,
        Error,
        Done,
    }

    /// <summary>
    /// Marked Serializable, like UpdateStep; members take implicit values from 0 in declaration
    /// order, so reordering them changes their numbers.
    /// </summary>
    [Serializable]
    public enum UpdateMessageType
    {
        Ready,
        Start,
        Cancel,
        Kill,
        Status,
        Error,
        Done,
    }

    public enum UpdateStatus
    {
        Connecting,
        Fetching,
        Cleaning,
        Downloading,
        Verifying,
        Extracting,
        Installing,
        Updating,
    }

    [Serializable]
    public enum UpdateStep
    {
        UpdateDotNet,
        UpdateVCRedist,
        UpdateLauncher,
        UpdateGame,
        Ready,
    }
}
