/*
 * Shows modal prompts whose wording goes through AppLocalization. ShowLocalizedYesNoCancel builds
 * its own WinForms dialog and picks between a Chinese and an English string with
 * AppLocalization.Text. Each Show overload passes its text and caption through
 * AppLocalization.Translate and then forwards everything to the matching MessageBox.Show overload.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SyneRex;

internal static class AppMessageBox
{
    /// <summary>
    /// Builds, shows and disposes a fixed-size modal form, then returns the DialogResult from
    /// ShowDialog. Clicking a button closes the form with that button's result. Esc, and closing
    /// the window, give Cancel.
    /// </summary>
    internal static DialogResult ShowLocalizedYesNoCancel(
        IWin32Window? owner,
        string chineseText,
        string englishText,
        string chineseCaption,
        string englishCaption,
        MessageBoxDefaultButton defaultButton)
    {
        using Form dialog = new()
        {
            Text = AppLocalization.Text(chineseCaption, englishCaption),
            Font = SystemFonts.MessageBoxFont,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(560, 220),
            Padding = new Padding(18),
            AutoScaleMode = AutoScaleMode.Font
        };
        var label = new Label
        {
            Text = AppLocalization.Text(chineseText, englishText),
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        // With right-to-left flow, the first control added sits at the right edge. The three
        // buttons therefore line up against the right side of the bottom strip.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 42,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0)
        };
        // Setting DialogResult on a button is enough to close the modal form with that value, so
        // no click handlers are needed.
        Button ChoiceButton(string zh, string en, DialogResult result) => new()
        {
            Text = AppLocalization.Text(zh, en),
            DialogResult = result,
            Size = new Size(96, 30),
            Margin = new Padding(8, 0, 0, 0)
        };
        var yesButton = ChoiceButton("是", "Yes", DialogResult.Yes);
        var noButton = ChoiceButton("否", "No", DialogResult.No);
        var cancelButton = ChoiceButton("取消", "Cancel", DialogResult.Cancel);
        // Adding Cancel, then No, then Yes makes them read Yes, No, Cancel from left to right.
        // This matches the Button1/Button2/Button3 numbering used for defaultButton.
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(noButton);
        buttons.Controls.Add(yesButton);
        // The label is added before the bottom-docked panel so that docking places the panel
        // first. The Fill-docked label then takes only the space left above it, and its text is
        // not drawn under the buttons.
        dialog.Controls.Add(label);
        dialog.Controls.Add(buttons);
        dialog.CancelButton = cancelButton;
        // Enter triggers the accept button. For example, Button3 makes Enter return Cancel.
        // Button1, or any other value, falls back to Yes.
        dialog.AcceptButton = defaultButton switch
        {
            MessageBoxDefaultButton.Button2 => noButton,
            MessageBoxDefaultButton.Button3 => cancelButton,
            _ => yesButton
        };
        return dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Only the text and caption are translated. Buttons, icon and default button reach
    /// MessageBox.Show unchanged.
    /// </summary>
    internal static DialogResult Show(string text)
        => MessageBox.Show(AppLocalization.Translate(text));

    /// <summary>
    /// Overloads with an owner show the box modal to that window. A null owner behaves like the
    /// overloads without one.
    /// </summary>
    internal static DialogResult Show(IWin32Window? owner, string text)
        => MessageBox.Show(owner, AppLocalization.Translate(text));

    internal static DialogResult Show(string text, string caption)
        => MessageBox.Show(
            AppLocalization.Translate(text),
            AppLocalization.Translate(caption));

    internal static DialogResult Show(
        IWin32Window? owner,
        string text,
        string caption)
        => MessageBox.Show(
            owner,
            AppLocalization.Translate(text),
            AppLocalization.Translate(caption));

    internal static DialogResult Show(
        string text,
        string caption,
        MessageBoxButtons buttons)
        => MessageBox.Show(
            AppLocalization.Translate(text),
            AppLocalization.Translate(caption),
            buttons);

    internal static DialogResult Show(
        IWin32Window? owner,
        string text,
        string caption,
        MessageBoxButtons buttons)
        => MessageBox.Show(
            owner,
            AppLocalization.Translate(text),
            AppLocalization.Translate(caption),
            buttons);

    internal static DialogResult Show(
        string text,
        string caption,
        MessageBoxButtons buttons,
        MessageBoxIcon icon)
        => MessageBox.Show(
            AppLocalization.Translate(text),
            AppLocalization.Translate(caption),
            buttons,
            icon);

    internal static DialogResult Show(
        IWin32Window? owner,
        string text,
        string caption,
        MessageBoxButtons buttons,
        MessageBoxIcon icon)
        => MessageBox.Show(
            owner,
            AppLocalization.Translate(text),
            AppLocalization.Translate(caption),
            buttons,
            icon);

    internal static DialogResult Show(
        string text,
        string caption,
        MessageBoxButtons buttons,
        MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton)
        => MessageBox.Show(
            AppLocalization.Translate(text),
            AppLocalization.Translate(caption),
            buttons,
            icon,
            defaultButton);

    /// <summary>
    /// This is the most complete overload and maps one-to-one onto MessageBox.Show after both
    /// strings are translated.
    /// </summary>
    internal static DialogResult Show(
        IWin32Window? owner,
        string text,
        string caption,
        MessageBoxButtons buttons,
        MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton)
        => MessageBox.Show(
            owner,
            AppLocalization.Translate(text),
            AppLocalization.Translate(caption),
            buttons,
            icon,
            defaultButton);
}
