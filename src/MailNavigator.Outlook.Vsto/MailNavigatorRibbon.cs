/*
 * Exposes the add-in's ribbon group to Office. GetCustomUI returns the ribbon XML embedded in the
 * assembly, and Ribbon_Load keeps the IRibbonUI handle so the auto-save toggle can be redrawn.
 * Each button callback sends its work through Run, which gets the runtime from the factory
 * delegate, logs any exception and shows it in an error box so it never reaches Office. Save
 * either saves the explorer selection as a batch or saves the current message alone. Save period
 * first asks for a date range. Counts, duplicates and licence refusals are reported in message
 * boxes or the trial-ended dialog.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MailNavigator.Core.Models;
using MailNavigator.Outlook.Vsto.Settings;
using Microsoft.Office.Core;

namespace MailNavigator.Outlook.Vsto;

/// <summary>
/// The MailNavigator group on Outlook's Home tab. Office calls the callbacks
/// that MailNavigatorRibbon.xml names; results are reported in message boxes.
/// </summary>
[ComVisible(true)]
public sealed class MailNavigatorRibbon : IRibbonExtensibility
{
    private const string Caption = "MailNavigator";

    /// <summary>
    /// The runtime is fetched through this delegate on every callback rather than held, so each
    /// action uses whatever instance the factory returns at that moment; the settings form receives
    /// the same delegate.
    /// </summary>
    private readonly Func<MailNavigatorRuntime> getRuntime;
    /// <summary>
    /// Null until Office calls Ribbon_Load; until then the toggle callback skips Invalidate.
    /// </summary>
    private IRibbonUI? ribbon;

    internal MailNavigatorRibbon(Func<MailNavigatorRuntime> getRuntime)
    {
        this.getRuntime = getRuntime ?? throw new ArgumentNullException(nameof(getRuntime));
    }

    /// <summary>
    /// RibbonID is not used, so every ribbon type gets the same XML; if the resource name does not
    /// match the embedded file, the null stream makes the StreamReader constructor throw.
    /// </summary>
    public string GetCustomUI(string RibbonID)
    {
        using Stream stream = typeof(MailNavigatorRibbon).Assembly.GetManifestResourceStream("MailNavigator.Outlook.Vsto.MailNavigatorRibbon.xml")!;
        using StreamReader reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public void Ribbon_Load(IRibbonUI ribbonUI)
    {
        ribbon = ribbonUI;
    }

    public void OnSaveMessages(IRibbonControl control)
    {
        Run("Save", runtime =>
        {
            // The batch path is taken only when no inspector shows a mail and more than one item
            // is selected; an open inspector or a single selected item leads to saving the current
            // message alone.
            if (!runtime.HasActiveInspectorMail() && runtime.CountSelectedMailItems() > 1)
            {
                ReportBatch(runtime.SaveSelectedMessages());
                return;
            }

            SaveMessageResult result = runtime.SaveCurrentMessage();
            // Any status other than these three shows nothing.
            switch (result.Status)
            {
                case SaveStatus.Written:
                    Inform("Saved to the vault:\n" + result.RelativeNotePath
                        + (result.Attachments.Count > 0 ? "\nAttachments saved: " + result.Attachments.Count : string.Empty));
                    break;
                case SaveStatus.SkippedDuplicate:
                    Inform("Already in the vault (" + result.DuplicateReason + "):\n" + result.DuplicateOfRelativeNotePath);
                    break;
                case SaveStatus.LicenseBlocked:
                    MailNavigatorTrialEndedDialog.Show();
                    break;
            }
        });
    }

    public void OnSavePeriod(IRibbonControl control)
    {
        Run("Save period", runtime =>
        {
            using MailNavigatorPeriodDialog dialog = new MailNavigatorPeriodDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                ReportBatch(runtime.SaveMessagesByPeriod(dialog.Start, dialog.End));
            }
        });
    }

    /// <summary>
    /// Office calls this to draw the toggle, so it catches on its own instead of using Run, which
    /// would pop an error box; a failure reads as not pressed.
    /// </summary>
    public bool GetAutoSavePressed(IRibbonControl control)
    {
        try
        {
            return getRuntime().AutoSaveEnabled;
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Reading the auto-save state failed.", ex);
            return false;
        }
    }

    public void OnAutoSaveToggled(IRibbonControl control, bool pressed)
    {
        Run("Auto-save", runtime =>
        {
            // Toggling only on a real difference keeps a repeated callback with the same state
            // from flipping it back; Invalidate then makes Office call GetAutoSavePressed and
            // redraw from the runtime's actual state.
            if (pressed != runtime.AutoSaveEnabled)
            {
                runtime.ToggleAutoSave();
            }

            ribbon?.Invalidate();
        });
    }

    public void OnCheckVault(IRibbonControl control)
    {
        Run("Check vault", runtime =>
        {
            VaultHealthResult health = runtime.TestVaultWritable();
            Inform(health.Writable
                ? "The vault is writable:\n" + health.VaultRoot
                : "The vault is not writable:\n" + health.VaultRoot + "\n" + health.ErrorMessage);
        });
    }

    public void OnSettings(IRibbonControl control)
    {
        Run("Settings", runtime =>
        {
            // Settings are loaded before and after the dialog so the runtime gets both and can
            // compare them; Cancel leaves the runtime untouched.
            MailNavigatorSettings before = MailNavigatorSettings.Load();
            using MailNavigatorSettingsForm form = new MailNavigatorSettingsForm(before, runtime.GetTrialStatusLine(), getRuntime);
            if (form.ShowDialog() == DialogResult.OK)
            {
                runtime.OnSettingsChanged(before, MailNavigatorSettings.Load());
            }
        });
    }

    private void Run(string action, Action<MailNavigatorRuntime> body)
    {
        try
        {
            body(getRuntime());
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error(action + " failed.", ex);
            MessageBox.Show(action + " failed: " + ex.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static void ReportBatch(BatchSaveResult result)
    {
        // Skipped counts both duplicates and licence refusals, so "Saved: 3, Skipped: 2" may
        // include refused messages; the trial-ended dialog follows only when a refusal occurred.
        Inform("Saved: " + result.Saved + "\nSkipped: " + result.Skipped);
        if (result.LicenseBlocked)
        {
            MailNavigatorTrialEndedDialog.Show();
        }
    }

    private static void Inform(string text)
    {
        MessageBox.Show(text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}

/// <summary>Asks for the date range of a period save (both days included).</summary>
internal sealed class MailNavigatorPeriodDialog : Form
{
    private readonly DateTimePicker startPicker;
    private readonly DateTimePicker endPicker;

    public MailNavigatorPeriodDialog()
    {
        Text = "MailNavigator: save period";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new System.Drawing.Size(300, 130);

        // The range starts seven days before today and ends today, so an unchanged OK covers eight
        // calendar days.
        startPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new System.Drawing.Point(70, 16), Value = DateTime.Today.AddDays(-7) };
        endPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new System.Drawing.Point(70, 50), Value = DateTime.Today };
        Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(110, 90) };
        Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(200, 90) };

        Controls.Add(new Label { Text = "From:", AutoSize = true, Location = new System.Drawing.Point(16, 20) });
        Controls.Add(startPicker);
        Controls.Add(new Label { Text = "To:", AutoSize = true, Location = new System.Drawing.Point(16, 54) });
        Controls.Add(endPicker);
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Only the date part is returned, so the time of day held by the picker never shifts the
    /// range.
    /// </summary>
    public DateTime Start => startPicker.Value.Date;

    public DateTime End => endPicker.Value.Date;
}
