/*
 * A modal settings dialog that edits MailNavigator settings and saves them only after they pass
 * validation. The constructor builds every control in code, stacking them down a running vertical
 * offset, and then sizes the client area to the final offset. OnOk validates the vault root and
 * size, checks that the vault is writable, and strips some characters from the person prefix. It
 * then calls MailNavigatorSettings.SaveAll and closes with DialogResult.OK only if every step
 * succeeds. The license and update handlers call the optional runtime delegate at click time, and
 * they report that the action is unavailable when there is no runtime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MailNavigator.Core.Settings;
using MailNavigator.Core.Updates;

namespace MailNavigator.Outlook.Vsto.Settings
{
    internal sealed class MailNavigatorSettingsForm : Form
    {
        /// <summary>
        /// Upper bound of the size spinner in megabytes. ClampToSpinnerRange also uses it so that
        /// the initial value always fits the spinner.
        /// </summary>
        private static readonly int MaxMbForSpinner = 2048;
        /// <summary>
        /// Used in both directions: the constructor divides stored bytes by it and
        /// EditedMaxAttachmentBytes multiplies back. The division truncates, so a stored 1,572,864
        /// bytes (1.5 MB) shows as 1 and is saved as 1,048,576 if the user presses OK.
        /// </summary>
        private const long BytesPerMb = 1024L * 1024L;

        /// <summary>
        /// Can be null, because the two shorter constructors pass null. It is invoked on each click
        /// rather than at construction, so every action looks up the runtime again.
        /// </summary>
        private readonly Func<MailNavigatorRuntime> getRuntime;

        private readonly TextBox vaultRootBox;
        private readonly NumericUpDown maxMbSpinner;
        private readonly CheckBox autoSaveCheck;
        private readonly CheckBox telemetryCheck;
        private readonly CheckBox dailyNotesCheck;
        private readonly CheckBox noteTagsCheck;
        private readonly TextBox personPrefixBox;
        private readonly TextBox licenseKeyBox;
        private readonly Button activateLicenseButton;
        private readonly Button checkUpdatesButton;
        private readonly Label updatesStatusLabel;
        /// <summary>
        /// Written by OnCheckUpdates and read by OnOpenDownload. It is null when the last check
        /// returned no manifest.
        /// </summary>
        private string lastUpdateDownloadUrl;

        /// <summary>
        /// Passes no trial line and no runtime, so the trial section is hidden and the activate and
        /// update buttons only report that they are unavailable.
        /// </summary>
        public MailNavigatorSettingsForm(MailNavigatorSettings current)
            : this(current, trialStatusLine: null, getRuntime: null)
        {
        }

        public MailNavigatorSettingsForm(MailNavigatorSettings current, string trialStatusLine)
            : this(current, trialStatusLine, getRuntime: null)
        {
        }

        /// <summary>
        /// Throws if current is null. A null or empty trialStatusLine leaves out the trial section,
        /// and every later control moves up by that section's height.
        /// </summary>
        public MailNavigatorSettingsForm(MailNavigatorSettings current, string trialStatusLine, Func<MailNavigatorRuntime> getRuntime)
        {
            if (current == null) throw new ArgumentNullException("current");
            this.getRuntime = getRuntime;

            Text = "MailNavigator settings";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = SystemFonts.MessageBoxFont;

            // Running top offset: each block is placed at y, and y then advances by the block's
            // height plus a gap. The final value becomes the client height.
            int y = 12;

            var vaultRootLabel = new Label
            {
                Text = "Vault root:",
                Location = new Point(12, y + 4),
                AutoSize = true
            };
            Controls.Add(vaultRootLabel);
            y += 20;

            vaultRootBox = new TextBox
            {
                Location = new Point(12, y),
                Size = new Size(400, 24),
                Text = current.VaultRoot ?? string.Empty
            };
            var browseBtn = new Button
            {
                Text = "Browse...",
                Location = new Point(420, y - 1),
                Size = new Size(108, 26)
            };
            browseBtn.Click += OnBrowseVaultRoot;
            Controls.Add(vaultRootBox);
            Controls.Add(browseBtn);
            y += 36;

            var maxMbLabel = new Label
            {
                Text = "Max attachment size (MB):",
                Location = new Point(12, y),
                AutoSize = true
            };
            Controls.Add(maxMbLabel);
            y += 20;

            // The initial value is the stored byte count in whole MB, clamped first, because
            // NumericUpDown throws when Value is outside Minimum..Maximum. For example, 0 bytes
            // shows as 1 and 5 GB shows as 2048.
            maxMbSpinner = new NumericUpDown
            {
                Location = new Point(12, y),
                Size = new Size(120, 24),
                Minimum = 1,
                Maximum = MaxMbForSpinner,
                Value = ClampToSpinnerRange(current.MaxAttachmentBytes / BytesPerMb)
            };
            Controls.Add(maxMbSpinner);
            y += 36;

            autoSaveCheck = new CheckBox
            {
                Text = "Auto-save incoming and outgoing mail",
                Location = new Point(12, y),
                AutoSize = true,
                Checked = current.AutoSaveEnabled
            };
            Controls.Add(autoSaveCheck);
            y += 28;

            telemetryCheck = new CheckBox
            {
                Text = "Send anonymous usage statistics (no email content)",
                Location = new Point(12, y),
                AutoSize = true,
                Checked = current.TelemetryEnabled
            };
            Controls.Add(telemetryCheck);
            y += 36;

            var noteFormatLabel = new Label
            {
                Text = "Note format:",
                Location = new Point(12, y),
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold)
            };
            Controls.Add(noteFormatLabel);
            y += 22;

            dailyNotesCheck = new CheckBox
            {
                Text = "Create daily notes (date hubs on the Obsidian graph)",
                Location = new Point(12, y),
                AutoSize = true,
                Checked = current.CreateDailyNotes
            };
            Controls.Add(dailyNotesCheck);
            y += 26;

            noteTagsCheck = new CheckBox
            {
                Text = "Add tags (email + Outlook categories)",
                Location = new Point(12, y),
                AutoSize = true,
                Checked = current.NoteTagsEnabled
            };
            Controls.Add(noteTagsCheck);
            y += 28;

            var personPrefixLabel = new Label
            {
                Text = "Person link prefix (e.g. @ makes [[@Jane Doe]]):",
                Location = new Point(12, y + 3),
                AutoSize = true
            };
            Controls.Add(personPrefixLabel);
            // A null stored prefix falls back to "@", but an empty string stays empty. MaxLength
            // limits typed input to 8 characters.
            personPrefixBox = new TextBox
            {
                Location = new Point(330, y),
                Size = new Size(60, 24),
                Text = current.PersonLinkPrefix ?? "@",
                MaxLength = 8
            };
            Controls.Add(personPrefixBox);
            y += 36;

            // The trial header and status together add 56 pixels (20 + 36) to the layout, and only
            // when a status line is supplied.
            if (!string.IsNullOrEmpty(trialStatusLine))
            {
                var trialHeader = new Label
                {
                    Text = "Trial status:",
                    Location = new Point(12, y),
                    AutoSize = true,
                    Font = new Font(Font, FontStyle.Bold)
                };
                Controls.Add(trialHeader);
                y += 20;

                var trialStatus = new Label
                {
                    Text = trialStatusLine,
                    Location = new Point(12, y),
                    Size = new Size(516, 32),
                    AutoEllipsis = true
                };
                Controls.Add(trialStatus);
                y += 36;
            }

            var licenseLabel = new Label
            {
                Text = "License key:",
                Location = new Point(12, y),
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold)
            };
            Controls.Add(licenseLabel);
            y += 20;

            // The key box starts empty; no stored key is shown here.
            licenseKeyBox = new TextBox
            {
                Location = new Point(12, y),
                Size = new Size(400, 24)
            };
            activateLicenseButton = new Button
            {
                Text = "Activate",
                Location = new Point(420, y - 1),
                Size = new Size(108, 26)
            };
            activateLicenseButton.Click += OnActivateLicense;
            Controls.Add(licenseKeyBox);
            Controls.Add(activateLicenseButton);
            y += 28;

            var licenseHelp = new Label
            {
                Text = "Paste your license key, then click Activate to remove trial limits.",
                Location = new Point(12, y),
                Size = new Size(516, 16),
                ForeColor = SystemColors.GrayText
            };
            Controls.Add(licenseHelp);
            y += 22;

            var updatesHeader = new Label
            {
                Text = "Updates:",
                Location = new Point(12, y),
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold)
            };
            Controls.Add(updatesHeader);
            y += 20;

            checkUpdatesButton = new Button
            {
                Text = "Check for updates",
                Location = new Point(12, y - 2),
                Size = new Size(160, 26)
            };
            checkUpdatesButton.Click += OnCheckUpdates;

            updatesStatusLabel = new Label
            {
                Text = "Click to check the update channel.",
                Location = new Point(180, y + 3),
                Size = new Size(348, 40),
                AutoEllipsis = true
            };
            Controls.Add(checkUpdatesButton);
            Controls.Add(updatesStatusLabel);
            y += 44;

            y += 4;

            // DialogResult.None keeps a click from closing the dialog on its own. OnOk sets the
            // result itself only after validation and saving succeed, while Cancel closes through
            // its DialogResult.Cancel.
            var okBtn = new Button
            {
                Text = "OK",
                Location = new Point(316, y),
                Size = new Size(96, 28),
                DialogResult = DialogResult.None
            };
            okBtn.Click += OnOk;

            var cancelBtn = new Button
            {
                Text = "Cancel",
                Location = new Point(420, y),
                Size = new Size(108, 28),
                DialogResult = DialogResult.Cancel
            };
            AcceptButton = okBtn;
            CancelButton = cancelBtn;
            Controls.Add(okBtn);
            Controls.Add(cancelBtn);
            y += 40;

            // The width is fixed at 540, and the height is the accumulated y, so the dialog grows
            // when the trial section is present.
            ClientSize = new Size(540, y);
        }

        public string EditedVaultRoot
        {
            // Trimmed so that surrounding spaces never reach validation, the folder browser or the
            // saved settings.
            get { return vaultRootBox.Text == null ? string.Empty : vaultRootBox.Text.Trim(); }
        }

        public long EditedMaxAttachmentBytes
        {
            // The spinner value is cast to long before multiplying. The maximum of 2048 MB gives
            // 2,147,483,648 bytes, which is one more than int can hold.
            get { return (long)maxMbSpinner.Value * BytesPerMb; }
        }

        public bool EditedAutoSaveEnabled
        {
            get { return autoSaveCheck.Checked; }
        }

        public bool EditedTelemetryEnabled
        {
            get { return telemetryCheck.Checked; }
        }

        private void OnBrowseVaultRoot(object sender, EventArgs e)
        {
            // The browser starts at the nearest existing folder of whatever is typed, or at
            // Documents.
            var dialog = new FolderBrowserDialog
            {
                Description = "Choose vault root for MailNavigator",
                ShowNewFolderButton = true,
                SelectedPath = TryResolveStartingPath(EditedVaultRoot)
            };
            using (dialog)
            {
                // On cancel, the typed root is left unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    vaultRootBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void OnActivateLicense(object sender, EventArgs e)
        {
            string key = licenseKeyBox.Text == null ? null : licenseKeyBox.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show(this, "Enter a license key first.", "MailNavigator",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Looked up only after the key check, so an empty key is reported even when no runtime
            // exists.
            MailNavigatorRuntime runtime = getRuntime == null ? null : getRuntime();
            if (runtime == null)
            {
                MessageBox.Show(this, "Activation is unavailable in this context.", "MailNavigator",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The boolean only selects which message is shown; the form's controls are not changed
            // after a successful activation.
            bool ok = runtime.ActivateLicense(key);
            if (ok)
            {
                MessageBox.Show(this, "License activated. Trial limits are removed.", "MailNavigator",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(this, "Could not activate license. Check the addin.log for details.", "MailNavigator",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler. Exceptions from the awaited check
        /// are caught below, so none escape onto the message loop.
        /// </summary>
        private async void OnCheckUpdates(object sender, EventArgs e)
        {
            MailNavigatorRuntime runtime = getRuntime == null ? null : getRuntime();
            if (runtime == null)
            {
                updatesStatusLabel.Text = "Update check unavailable in this context.";
                return;
            }

            // Disabled while awaiting so that repeated clicks cannot start overlapping checks.
            checkUpdatesButton.Enabled = false;
            updatesStatusLabel.Text = "Checking...";

            try
            {
                // Caps the check at 20 seconds. If the check observes the token, a timeout
                // surfaces as an exception and is shown by the catch block.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the label and button
                    // updates below require.
                    UpdateCheckResult result = await runtime.CheckForUpdatesAsync(cts.Token).ConfigureAwait(true);
                    updatesStatusLabel.Text = result.Message;
                    // The URL is stored whatever the status is; only the button swap depends on
                    // UpdateAvailable.
                    lastUpdateDownloadUrl = result.Manifest == null ? null : result.Manifest.DownloadUrl;
                    if (result.Status == UpdateCheckStatus.UpdateAvailable && !string.IsNullOrEmpty(lastUpdateDownloadUrl))
                    {
                        checkUpdatesButton.Text = "Open download";
                        // One-way swap: once an update with a URL is found, later clicks open the
                        // download instead of checking again, for the rest of this form's life.
                        checkUpdatesButton.Click -= OnCheckUpdates;
                        checkUpdatesButton.Click += OnOpenDownload;
                    }
                }
            }
            catch (Exception ex)
            {
                updatesStatusLabel.Text = "Update check failed: " + ex.Message;
            }
            finally
            {
                // Runs on success, failure and timeout alike, so the button, possibly now "Open
                // download", is always clickable again.
                checkUpdatesButton.Enabled = true;
            }
        }

        private void OnOpenDownload(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(lastUpdateDownloadUrl)) return;
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the handler
                // registered for it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = lastUpdateDownloadUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open download URL: " + ex.Message, "MailNavigator",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnOk(object sender, EventArgs e)
        {
            // Root, size and auto-save are validated together, and every error is listed in one
            // message.
            SettingsValidator.ValidationResult rootCheck = SettingsValidator.Validate(
                EditedVaultRoot, EditedMaxAttachmentBytes, EditedAutoSaveEnabled);

            if (!rootCheck.IsValid)
            {
                ShowErrors("Cannot save:", rootCheck.Errors);
                return;
            }

            // The writability probe runs only after the basic checks pass.
            SettingsValidator.ValidationResult probe = SettingsValidator.ProbeVaultWritable(EditedVaultRoot);
            if (!probe.IsValid)
            {
                ShowErrors("Vault root is not writable:", probe.Errors);
                return;
            }

            // Removes [ ] | # ^ and then trims. For example, " [@]# " becomes "@". A prefix that
            // is empty after stripping is saved as empty.
            string personPrefix = (personPrefixBox.Text ?? string.Empty)
                .Replace("[", string.Empty).Replace("]", string.Empty)
                .Replace("|", string.Empty).Replace("#", string.Empty)
                .Replace("^", string.Empty).Trim();

            try
            {
                MailNavigatorSettings.SaveAll(
                    EditedVaultRoot,
                    EditedMaxAttachmentBytes,
                    EditedAutoSaveEnabled,
                    EditedTelemetryEnabled,
                    personPrefix,
                    noteTagsCheck.Checked,
                    dailyNotesCheck.Checked);
            }
            catch (Exception ex)
            {
                // The failure is logged and shown, and the dialog stays open so the user can retry
                // or cancel.
                MailNavigatorLogger.Error("Settings SaveAll failed.", ex);
                MessageBox.Show(this, "Failed to write settings: " + ex.Message,
                    "MailNavigator", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Reached only when validation, the probe and SaveAll have all succeeded.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ShowErrors(string header, IList<string> errors)
        {
            // Header "Cannot save:" with errors A and B gives "Cannot save:", " - A" and " - B" on
            // separate lines.
            string body = header + Environment.NewLine + " - " + string.Join(Environment.NewLine + " - ", errors);
            MessageBox.Show(this, body, "MailNavigator settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static decimal ClampToSpinnerRange(long mb)
        {
            // Also catches zero and negative stored sizes, which show as 1 MB.
            if (mb < 1) return 1;
            if (mb > MaxMbForSpinner) return MaxMbForSpinner;
            return mb;
        }

        private static string TryResolveStartingPath(string candidate)
        {
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                try
                {
                    // Walks up to the first existing ancestor. If only C:\Vaults exists,
                    // C:\Vaults\New\Sub resolves to C:\Vaults. The bare catch turns invalid path
                    // text into the Documents fallback.
                    var dir = new DirectoryInfo(candidate);
                    while (dir != null && !dir.Exists) dir = dir.Parent;
                    if (dir != null) return dir.FullName;
                }
                catch
                {
                }
            }

            // Reached for blank input, input that cannot be parsed, or a path with no existing
            // ancestor.
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }
}
