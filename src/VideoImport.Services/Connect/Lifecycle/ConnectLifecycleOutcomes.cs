using VideoImport.Services.Connect.Persistence;

namespace VideoImport.Services.Connect.Lifecycle;

/// <summary>
/// Start is value 0, so a default AutoStartOutcome reads as Start.
/// </summary>
public enum AutoStartOutcome
{
    Start,
    SkippedDisabled,
    SkippedNoPairedDevice,
    InterfaceMissing
}

/// <summary>
/// Exit is value 0, so it is the default when nothing is set.
/// </summary>
public enum CloseAction
{
    /// <summary>Let the application shut down.</summary>
    Exit,
    /// <summary>Keep the application running and hide the window to the tray.</summary>
    HideToTray,
    /// <summary>Ask the user first, because a phone is actively sending files.</summary>
    PromptActiveTransfer
}
