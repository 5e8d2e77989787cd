namespace WELLELIN.Updater
{
    public enum UpdateComponent
    {
        DotNet,
        Webview2,
        VCRedist,
        Launcher,
        Game,
        EQU8,
    }

    [System.Serializable]
    public enum UpdateStep
    {
        UpdateDotNet,
        UpdateVCRedist,
        UpdateLauncher,
        UpdateGame,
        Ready,
    }

    [System.Serializable]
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
    };
    
    public enum UpdateFlow
    {
        Pursue,
        Wait,
        Error,
        Done,
    }
}
