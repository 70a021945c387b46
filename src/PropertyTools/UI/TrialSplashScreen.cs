/*
 * Shows a topmost startup window with an optional logo, the build version, any available update
 * and a licence summary chosen from the addon working state. The constructor builds a one-column
 * table layout and two WinForms timers, and OnLoad starts them. One timer closes the window after
 * 30 seconds. The other rebuilds the label text every 250 ms from the stored state and licence
 * until the update-manifest check leaves the Checking state, so an update found during startup
 * appears without reopening the window. CompleteStartup lets the caller stop both timers and close
 * early, and Dispose stops and releases the timers.
 */
#nullable enable

using System;
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Utilities;
using Timer = System.Windows.Forms.Timer;

namespace PropertyTools.UI
{
    public sealed class TrialSplashScreen : Form
    {
        /// <summary>
        /// One-shot auto-close timer; OnLoad starts it only when no acknowledgement is required.
        /// </summary>
        private readonly Timer m_timer;
        /// <summary>
        /// Refresh timer that keeps the label in step with the update check while it is still
        /// running.
        /// </summary>
        private readonly Timer m_updateTimer;
        private readonly bool m_requiresAcknowledgement;
        /// <summary>
        /// The working state and licence are kept so that UpdateTimer_Tick can rebuild exactly the
        /// same text on every tick.
        /// </summary>
        private readonly AddonWorkingState m_workingState;
        private readonly LicenseInfo? m_licenseInfo;
        private readonly Label m_contentLabel;

        internal bool RequiresAcknowledgement => m_requiresAcknowledgement;

        internal TrialSplashScreen(AddonWorkingState workingState, LicenseInfo? licenseInfo = null)
        {
            m_workingState = workingState;
            m_licenseInfo = licenseInfo;
            m_requiresAcknowledgement = false;

            // The title joins the configured ribbon tab name with the display version, for example
            // "Tools v1.2 starting…".
            Text = $"{PropertyTools.Configuration.PropertyToolsConfigurationStore.GetRibbonTabName()} v{BuildVersionInfo.DisplayVersion} starting…";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The height depends on whether a button row is added below the content row.
            ClientSize = new Size(560, m_requiresAcknowledgement ? 356 : 310);
            TopMost = true;

            ThemeHelper.DialogColors colors = ThemeHelper.GetDialogColors();
            bool isDark = ThemeHelper.IsDialogDarkMode();
            Image? logoImage = AboutDialog.LoadLogoImage(isDark);

            // Dark mode takes its colours from the theme, while light mode uses fixed light greys
            // for the window and the text area.
            Color logoBackColor = isDark ? colors.FormBackground : Color.FromArgb(232, 232, 232);
            Color textBackColor = isDark ? colors.ContentBackground : Color.FromArgb(236, 236, 236);

            BackColor = logoBackColor;

            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = m_requiresAcknowledgement ? 3 : 2,
                BackColor = logoBackColor,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // The logo row is 116 px when a logo image loaded and 0 px otherwise, so the percent
            // row then fills the whole height.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, logoImage != null ? 116F : 0F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            if (m_requiresAcknowledgement)
            {
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            }

            // The logo area is plain black or white, which sets it apart from the grey around it.
            Color logoPanelBackColor = isDark ? Color.Black : Color.White;

            Panel logoPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = logoPanelBackColor
            };
            if (logoImage != null)
            {
                PictureBox pictureBox = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    BackColor = logoPanelBackColor,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Image = logoImage
                };
                logoPanel.Controls.Add(pictureBox);
            }

            Label contentLabel = new Label
            {
                Text = BuildContentText(workingState, licenseInfo),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10F),
                ForeColor = colors.ContentForeground,
                BackColor = textBackColor,
                Padding = new Padding(24, 0, 24, 0)
            };
            m_contentLabel = contentLabel;

            // The logo panel is added only when an image exists; otherwise row 0 stays empty at
            // zero height.
            if (logoImage != null)
            {
                panel.Controls.Add(logoPanel, 0, 0);
            }
            panel.Controls.Add(m_contentLabel, 0, 1);

            if (m_requiresAcknowledgement)
            {
                FlowLayoutPanel buttonRow = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(12, 10, 18, 10),
                    BackColor = logoBackColor
                };

                Button okButton = new Button
                {
                    Text = "OK",
                    DialogResult = DialogResult.OK,
                    AutoSize = true,
                    MinimumSize = new Size(92, 30),
                    Margin = new Padding(0),
                    AccessibleName = "Continue startup",
                    AccessibleDescription = "Closes the startup splash screen and continues into Flow."
                };
                okButton.Click += (s, e) => Close();
                ApplyThemeToButton(okButton, colors);
                buttonRow.Controls.Add(okButton);

                panel.Controls.Add(buttonRow, 0, m_requiresAcknowledgement ? 2 : 1);
                AcceptButton = okButton;
            }

            Controls.Add(panel);

            m_timer = new Timer
            {
                Interval = 30000
            };
            // The timer is stopped before Close so the handler runs only once.
            m_timer.Tick += (s, e) =>
            {
                m_timer.Stop();
                Close();
            };

            m_updateTimer = new Timer
            {
                Interval = 250
            };
            m_updateTimer.Tick += UpdateTimer_Tick;
        }

        /// <summary>
        /// Freeware splits on whether an expired core or reseller licence exists; Donation and
        /// Reseller put their mode name before the licensed text; any other state shows
        /// "Initializing…". With no update the result is "Version: v", a blank line, then the
        /// status; with an update, a "New version … available." line comes before the blank line.
        /// </summary>
        private static string BuildContentText(AddonWorkingState workingState, LicenseInfo? licenseInfo)
        {
            string statusText = workingState switch
            {
                AddonWorkingState.Freeware => LicenseHelper.HasExpiredCoreOrResellerLicense
                    ? BuildExpiredPremiumText(licenseInfo)
                    : BuildFreewareText(),
                AddonWorkingState.Donation => BuildSpecialEntitlementText(licenseInfo, "Donation"),
                AddonWorkingState.Reseller => BuildSpecialEntitlementText(licenseInfo, "Reseller"),
                AddonWorkingState.Licensed => BuildLicensedText(licenseInfo),
                _ => "Initializing…"
            };

            // Reads the update service's static state on every call, so repeated calls reflect how
            // far the check has got.
            UpdateManifestInfo? updateInfo = UpdateManifestService.LatestAvailableUpdate;
            string versionLine = BuildVersionInfo.DisplayVersion;
            string updateLine = UpdateManifestService.LastCheckState == UpdateManifestCheckState.UpdateAvailable && updateInfo != null
                ? $"\nNew version {updateInfo.LatestVersion} available.\n"
                : $"\n";

            return $"Version: {versionLine}{updateLine}\n{statusText}";
        }

        private static string BuildFreewareText()
        {
            return "Freeware mode\n\nCore Property Edit is available. Optional modules are inactive.\n\nIf you find it useful, consider donating and unlock extra features.";
        }

        private static string BuildExpiredPremiumText(LicenseInfo? licenseInfo)
        {
            // Earlier modules are listed only when the licence is present and expired, its
            // ValidUntil year is 2001 or later, and it names at least one module.
            bool hadPremiumModules = licenseInfo != null
                && licenseInfo.IsExpired
                && licenseInfo.ValidUntil.Year >= 2001
                && licenseInfo.Modules?.Count > 0;

            string text = "Not Valid licence\nCore Property Edit is available. Optional modules are inactive.\n";
            if (hadPremiumModules)
            {
                // When hadPremiumModules is true, licenseInfo is non-null and Modules has entries.
                string modules = string.Join(", ", licenseInfo!.Modules);
                text += $"Previously licensed modules: {modules}\n";
            }
            text += "Please contact your reseller to renew your licence.";
            return text;
        }

        private static string BuildSpecialEntitlementText(LicenseInfo? licenseInfo, string entitlementName)
        {
            string validateText = BuildLicensedText(licenseInfo);
            return $"{entitlementName} mode\n\n{validateText}";
        }

        /// <summary>
        /// There are three outcomes: a missing or invalid licence gives "Licence active", an
        /// expired one gives the expiry month, year and holder, and otherwise a four-line summary
        /// of holder, validity, seats and modules.
        /// </summary>
        private static string BuildLicensedText(LicenseInfo? licenseInfo)
        {
            if (licenseInfo == null || !licenseInfo.IsValid)
            {
                return "Licence active";
            }

            if (licenseInfo.IsExpired)
            {
                // A freshly constructed DateTimeFormatInfo is culture-invariant, so month names
                // are English; GetMonthName throws for a month outside 1–13.
                string expiryMonth = new System.Globalization.DateTimeFormatInfo().GetMonthName(licenseInfo.ExpiryMonth);
                return $"Licence expired — {expiryMonth} {licenseInfo.ExpiryYear}\n\n" +
                    $"Licence holder: {licenseInfo.Name}\n\n" +
                    $"Please contact sales to renew.";
            }

            // A default ValidUntil is shown as "No expiry"; otherwise ExpiryMonth 3 becomes
            // "March", followed by ExpiryYear.
            string validUntil = licenseInfo.ValidUntil == default
                ? "No expiry"
                : new System.Globalization.DateTimeFormatInfo().GetMonthName(licenseInfo.ExpiryMonth) + $" {licenseInfo.ExpiryYear}";

            // A null or empty module list is shown as a dash.
            string modules = licenseInfo.Modules?.Count > 0 ? string.Join(", ", licenseInfo.Modules) : "—";

            return $"Licence holder: {licenseInfo.Name}\n" +
                $"Valid until:  {validUntil}\n" +
                $"Max seats:   {licenseInfo.Count}\n" +
                $"Modules:     {modules}";
        }

        /// <summary>
        /// The timers start on load rather than in the constructor, so neither fires before the
        /// form is shown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!m_requiresAcknowledgement)
            {
                m_timer.Start();
            }
            m_updateTimer.Start();
        }

        /// <summary>
        /// Does nothing on a disposed form, so a late call at the end of startup is harmless; both
        /// timers are stopped before Close so that no tick reaches the closing form.
        /// </summary>
        internal void CompleteStartup()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            m_timer.Stop();
            m_updateTimer.Stop();
            Close();
        }

        /// <summary>
        /// A tick can still arrive during disposal, so the same guard applies here.
        /// </summary>
        private void UpdateTimer_Tick(object? sender, EventArgs e)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            m_contentLabel.Text = BuildContentText(m_workingState, m_licenseInfo);

            // Stopping only after the refresh means the final check result is written to the label
            // once before polling ends.
            if (UpdateManifestService.LastCheckState != UpdateManifestCheckState.Checking)
            {
                m_updateTimer.Stop();
            }
        }

        /// <summary>
        /// A flat style with explicit colours is used so that the button follows the dialog theme
        /// instead of the system visual style; a null button is ignored.
        /// </summary>
        private static void ApplyThemeToButton(Button button, ThemeHelper.DialogColors colors)
        {
            if (button == null)
            {
                return;
            }

            bool isDark = ThemeHelper.IsDialogDarkMode();
            button.UseVisualStyleBackColor = false;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = isDark ? Color.FromArgb(62, 62, 64) : colors.ButtonPanelBackground;
            button.ForeColor = colors.ContentForeground;
            button.FlatAppearance.BorderColor = isDark ? Color.FromArgb(110, 110, 110) : Color.FromArgb(188, 188, 188);
            button.FlatAppearance.MouseOverBackColor = isDark ? Color.FromArgb(74, 74, 76) : Color.FromArgb(232, 232, 232);
            button.FlatAppearance.MouseDownBackColor = isDark ? Color.FromArgb(54, 54, 56) : Color.FromArgb(220, 220, 220);
        }

        /// <summary>
        /// Both timers are stopped and then disposed before the base class disposes the form and
        /// its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_timer?.Stop();
                m_updateTimer?.Stop();
                m_timer?.Dispose();
                m_updateTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
