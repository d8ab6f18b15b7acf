/*
 * Holds the operation panel's twelve buttons and counter labels, lists the buttons in a fixed
 * order, and hides the window instead of closing it when the user dismisses it, so the same
 * instance can be shown again.
 */
#nullable enable


namespace SyneRex;

internal sealed partial class OperationPanelForm : Form
{
    public OperationPanelForm()
    {
        InitializeComponent();
        WindowSizePolicy.Apply(this);
    }

    /// <summary>
    /// Builds a new array on every read, in grid order, which matches tab indices 0 to 11.
    /// </summary>
    internal ButtonBase[] OperationButtons => new ButtonBase[]
    {
        btnOperationSingleRun,
        btnOperationRun,
        btnOperationResume,
        btnOperationPause,
        btnOperationStop,
        btnOperationSystemReset,
        btnOperationSystemReinitialize,
        btnOperationResetCount,
        btnOperationRunPauseResume,
        btnOperationPauseResume,
        btnOperationEmergencyReset,
        btnOperationEmergencyInitialize
    };

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            // Cancelling plus Hide keeps the form and its controls alive; other close reasons
            // still close it normally.
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }
}
