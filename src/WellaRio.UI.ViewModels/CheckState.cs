using WellaRio.Core.Errors;

namespace WellaRio.UI.ViewModels;

/// <summary>The traffic-light state of one prerequisite row.</summary>
public enum CheckState
{
    /// <summary>Prerequisite met — green row.</summary>
    Ok,

    /// <summary>Met but worth knowing; does not leave the flow idle.</summary>
    Warning,

    /// <summary>Prerequisite missing — red row, next step shown, tiles idle.</summary>
    Problem,

    /// <summary>Neutral information (no tool checks for a no-tool profile)
    /// — grey row, never leaves the flow idle.</summary>
    Info
}
