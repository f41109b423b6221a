/*
 * Shows a small Eto dialog that asks for one text value and closes with a
 * ModifySettingsDialogResult: OK plus the typed text, or Cancel with no setting. The OK button
 * starts disabled and then tracks whether the text box is empty.
 */
using Eto.Forms;
using Zalsavex.Plugin.Resources;
using System;

namespace Zalsavex.Plugin.Rhino.UI;

internal sealed class ModifySettingDialog : Dialog<ModifySettingsDialogResult>
{
    public ModifySettingDialog(string title, string inputLabelText, string defaultText)
    {
        Title = title;

        var inputLineLabel = new Label { Text = inputLabelText };
        var settingTextBox = new TextBox { SelectedText = defaultText };
        // This handler is attached after the default text is placed, so that text alone does not
        // enable OK; only later edits update the button.
        settingTextBox.TextChanged += (sender, e) =>
        {
            // Empty text disables OK, so OK cannot be pressed with an empty box; whitespace still
            // counts as text.
            DefaultButton.Enabled = !string.IsNullOrEmpty(settingTextBox.Text);
        };

        DefaultButton = new Button
        {
            Text = UIStrings.Literal_OK,
            Enabled = false,
        };
        DefaultButton.Click += (sender, e) =>
            Close(
                new ModifySettingsDialogResult(DialogResult.Ok, settingTextBox.Text)
            );
        AbortButton = new Button { Text = UIStrings.Literal_Cancel };
        // Cancel closes with DialogResult.Cancel and a null Setting.
        AbortButton.Click += CloseDialog;

        var buttonLayout = new TableLayout
        {
            Padding = new Eto.Drawing.Padding(5, 10, 5, 5),
            Spacing = new Eto.Drawing.Size(5, 5),
            Rows =
            {
                new TableRow(
                    null,
                    AbortButton,
                    DefaultButton,
                    null
                ),
            },
        };
        Content = new TableLayout
        {
            Padding = new Eto.Drawing.Padding(5),
            Spacing = new Eto.Drawing.Size(5, 5),
            Rows =
            {
                inputLineLabel,
                new TableRow(settingTextBox),
                new TableRow(buttonLayout),
            },
        };
    }

    private void CloseDialog(object? sender, EventArgs e) =>
        Close(new ModifySettingsDialogResult(DialogResult.Cancel));
}

internal sealed class ModifySettingsDialogResult(DialogResult result, string? setting = null)
{
    public DialogResult Result = result;
    public string? Setting = setting;
}
