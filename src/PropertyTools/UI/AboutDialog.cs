/*
 * Builds the About window as a five-row table: an optional logo, a version and licence summary, an
 * update-check row, a markdown view and a strip of help links with the Close button. Each file
 * read, update check and link launch sits in its own try/catch that logs through PropertyToolsLog
 * and leaves the dialog usable. The markdown is rendered only after the Shown event. The async
 * update check re-enables its button only if the form still exists when the await completes.
 * ShowDonationDialog and LoadLogoImage are static, so they can be called without an About window.
 * Every link and button that opens a web page goes through OpenUrl.
 */
using System.Diagnostics;
using PropertyTools.Configuration;
using PropertyTools.Properties;
using PropertyTools.Utilities;
using static PropertyTools.Utilities.MarkdownRenderer;

namespace PropertyTools.UI;

/// <summary>
/// The About command's dialog: logo, version, licence state, an update check, the About
/// markdown and the help links. Also hosts the donation prompt and the logo lookup that the
/// splash screen shares.
/// </summary>
internal sealed class AboutDialog : Form
{
    /// <summary>
    /// These three are fields because CheckUpdatesButton_Click changes the status text and the
    /// button after its await, when the constructor's locals are gone.
    /// </summary>
    private readonly Label m_updateStatusLabel = new Label();
    private readonly LinkLabel m_downloadLinkLabel = new LinkLabel();
    private readonly Button m_checkUpdatesButton = new Button();

    public AboutDialog()
    {
        // Both theme lookups happen once. The colours are copied into control properties, and
        // isDark only chooses which branding logo file is loaded, so an open dialog keeps the
        // colours it started with.
        ThemeHelper.DialogColors colors = ThemeHelper.GetDialogColors();
        bool isDark = ThemeHelper.IsDialogDarkMode();

        Text = "About Flow";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The size is fixed, with no maximize. The markdown row takes whatever height the other
        // rows leave out of 560 pixels, less the 16 pixels of padding on each side.
        ClientSize = new Size(600, 560);
        BackColor = colors.FormBackground;
        ForeColor = colors.ContentForeground;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(16),
            BackColor = colors.FormBackground
        };

        // A zero-height row collapses the logo area when no image loads.
        Image? logo = LoadLogoImage(isDark);
        // Rows in order are logo, info text, update panel, markdown and links. Only the markdown
        // row is percent-sized, so it takes all spare height; the others take their content's
        // height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, logo != null ? 100F : 0F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        if (logo != null)
        {
            // Zoom keeps the logo's aspect ratio inside the 100-pixel row.
            layout.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = logo }, 0, 0);
        }

        // A maximum width of 560 with height 0 makes the label wrap at 560 pixels and grow in
        // height without limit. 560 fits inside the 600-pixel client width less 16 pixels of
        // padding on each side (568).
        var infoLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Margin = new Padding(0, 8, 0, 8),
            Text = BuildInfoText()
        };
        layout.Controls.Add(infoLabel, 0, 1);

        var updatePanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        m_checkUpdatesButton.Text = "Check for updates";
        m_checkUpdatesButton.AutoSize = true;
        m_checkUpdatesButton.Click += CheckUpdatesButton_Click;
        m_updateStatusLabel.AutoSize = true;
        m_updateStatusLabel.Margin = new Padding(8, 8, 0, 0);
        // The label starts with the status the service last recorded, so the result of an earlier
        // check shows before any click.
        m_updateStatusLabel.Text = UpdateManifestService.LastStatusMessage;
        m_downloadLinkLabel.AutoSize = true;
        m_downloadLinkLabel.Margin = new Padding(8, 8, 0, 0);
        m_downloadLinkLabel.Text = "Download";
        // The URL is read when the link is clicked, not when the handler is attached. A refresh
        // that finishes while the dialog is open therefore changes where the link goes.
        m_downloadLinkLabel.LinkClicked += (_, _) => OpenUrl(UpdateManifestService.GetActiveDownloadUrl());
        updatePanel.Controls.Add(m_checkUpdatesButton);
        updatePanel.Controls.Add(m_updateStatusLabel);
        updatePanel.Controls.Add(m_downloadLinkLabel);
        layout.Controls.Add(updatePanel, 0, 2);

        var markdownBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = colors.ContentBackground,
            ForeColor = colors.ContentForeground
        };
        layout.Controls.Add(markdownBox, 0, 3);
        // Rendered once the text box exists on screen; Mono's text layout fails on styled text
        // added before its handle is created.
        Shown += (_, _) => RenderAboutMarkdown(markdownBox, colors);

        var linkPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        linkPanel.Controls.Add(CreateLink("Website and manual", HelpUrls.About));
        linkPanel.Controls.Add(CreateLink("Help", HelpUrls.PropertyPanel));
        linkPanel.Controls.Add(CreateLink("Support the project", HelpUrls.Donation));
        // The same button is both AcceptButton and CancelButton, so Enter and Escape both close
        // the dialog with DialogResult.OK.
        var closeButton = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true };
        linkPanel.Controls.Add(closeButton);
        AcceptButton = closeButton;
        CancelButton = closeButton;
        layout.Controls.Add(linkPanel, 0, 4);

        Controls.Add(layout);
    }

    /// <summary>
    /// The donation prompt: why the project takes donations and a link to give one.
    /// </summary>
    internal static void ShowDonationDialog()
    {
        ThemeHelper.DialogColors colors = ThemeHelper.GetDialogColors();
        // The using disposes the form when ShowDialog returns, and ShowDialog blocks until the
        // dialog is closed.
        using var dialog = new Form
        {
            Text = Resources.DonationDialog_Title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowIcon = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(460, 220),
            BackColor = colors.FormBackground,
            ForeColor = colors.ContentForeground
        };

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // The picture sits in the fixed 80-pixel first column. If no bitmap comes back, that
        // column stays empty but keeps its width.
        Bitmap coffee = ThemeImageHelper.LoadResourceBitmap("coffee.png");
        if (coffee != null)
        {
            layout.Controls.Add(new PictureBox { Image = coffee, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(64, 64) }, 0, 0);
        }

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Flow is free to use. If it saves you time, a donation keeps it maintained and unlocks the donation licence.",
        }, 1, 0);

        // RightToLeft flow puts Close, which is added first, at the far right and Donate to its
        // left.
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var closeButton = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
        var donateButton = new Button { Text = "Donate...", AutoSize = true };
        // Donate opens the page but leaves the dialog open; Close and Escape, through
        // CancelButton, end it.
        donateButton.Click += (_, _) => OpenUrl(HelpUrls.Donation);
        buttons.Controls.Add(closeButton);
        buttons.Controls.Add(donateButton);
        layout.Controls.Add(buttons, 0, 1);
        // The button row spans both columns so it can stretch the full width under the picture and
        // the text.
        layout.SetColumnSpan(buttons, 2);
        dialog.Controls.Add(layout);
        dialog.CancelButton = closeButton;
        dialog.ShowDialog();
    }

    /// <summary>
    /// The configured About logo, else the branding logo for the theme. Null when no image file
    /// can be read, which collapses the logo row of its callers.
    /// </summary>
    internal static Image? LoadLogoImage(bool isDark)
    {
        try
        {
            // The configured About logo is tried first. When resolving it gives an empty string,
            // the branding logo for the dark or light theme is resolved next.
            string configuredPath = PropertyToolsConfigurationStore.Load().AboutDialogLogoPath ?? string.Empty;
            FlowBrandingStore.FlowBrandingData branding = FlowBrandingStore.Load();
            string path = FlowBrandingStore.ResolveToAbsolutePath(configuredPath);
            if (string.IsNullOrEmpty(path))
            {
                path = FlowBrandingStore.ResolveToAbsolutePath(isDark ? branding.LogoDarkPath : branding.LogoLightPath);
            }

            // If both lookups give an empty path, there is no logo, no exception and nothing is
            // logged.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // Copied so the file is not kept locked while the image lives.
            using var stream = File.OpenRead(path);
            using var fileImage = new Bitmap(stream);
            return new Bitmap(fileImage);
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing file or an unreadable image, is logged and returns
            // null, the same result as having no logo.
            PropertyToolsLog.Write(nameof(AboutDialog), "Loading the About logo failed.", ex);
            return null;
        }
    }

    /// <summary>
    /// Lines in order: the version; the licence state, with the customer in brackets when one is
    /// named; days until expiry, only when that count is zero or more; and the last diagnostic
    /// message, appended even when empty. For example, 0 days left still shows the expiry line,
    /// while -1 hides it.
    /// </summary>
    private static string BuildInfoText()
    {
        LicenseInfo license = LicenseHelper.LastLoadedLicense;
        string text = "Version " + BuildVersionInfo.DisplayVersion + Environment.NewLine
            + "Licence: " + LicenseHelper.CurrentWorkingState;
        if (!string.IsNullOrWhiteSpace(license.Customer))
        {
            text += " (" + license.Customer + ")";
        }

        if (LicenseHelper.DaysUntilLicenseExpiry >= 0)
        {
            text += Environment.NewLine + "Days until the licence expires: " + LicenseHelper.DaysUntilLicenseExpiry;
        }

        return text + Environment.NewLine + LicenseHelper.LastDiagnosticMessage;
    }

    private static void RenderAboutMarkdown(RichTextBox markdownBox, ThemeHelper.DialogColors colors)
    {
        try
        {
            // The add-in's folder comes from the assembly location, or the application base folder
            // when no directory can be taken from it. It is passed to the resolver with the
            // configuration folder and File.Exists as the existence test.
            string addInDirectory = Path.GetDirectoryName(typeof(AboutDialog).Assembly.Location) ?? AppContext.BaseDirectory;
            string configurationDirectory = PropertyToolsConfigurationStore.Load().ConfigurationFolderPath ?? string.Empty;
            string markdownPath = AboutMarkdownResolver.ResolveMarkdownPath(addInDirectory, configurationDirectory, File.Exists);
            // When no markdown file is found, the box stays empty and nothing is logged.
            if (string.IsNullOrEmpty(markdownPath))
            {
                return;
            }

            var palette = new MarkdownPalette(colors.ContentBackground, colors.ContentForeground, colors.FormBackground, Color.FromArgb(0, 120, 215));
            Render(markdownBox, File.ReadAllText(markdownPath), palette, (_, _, url) => OpenUrl(url));
            // Moving the caret to the start and scrolling to it leaves the view at the top of the
            // rendered text.
            markdownBox.Select(0, 0);
            markdownBox.ScrollToCaret();
        }
        catch (Exception ex)
        {
            // The failure is logged; the dialog stays open with whatever text was already
            // rendered.
            PropertyToolsLog.Write(nameof(AboutDialog), "Rendering the About markdown failed.", ex);
        }
    }

    private async void CheckUpdatesButton_Click(object? sender, EventArgs e)
    {
        // Disabling the button first stops a second check from starting while this one is
        // awaiting.
        m_checkUpdatesButton.Enabled = false;
        m_updateStatusLabel.Text = "Checking for updates...";
        try
        {
            string inventorVersion = string.Empty;
            // The host version is optional. Any exception while reading it is swallowed, and the
            // check runs with an empty string.
            try
            {
                inventorVersion = AddInServer.InventorApp?.SoftwareVersion?.DisplayVersion ?? string.Empty;
            }
            catch
            {
            }

            // A WinForms click handler captures the UI synchronization context, so the code after
            // this await runs on the UI thread and may touch the controls.
            await UpdateManifestService.RefreshNowAsync(inventorVersion);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(AboutDialog), "Update check failed.", ex);
        }

        // The dialog may be closed during the await. In that case the disposed controls are left
        // alone, and the status stays in the service for the next About window.
        if (!IsDisposed)
        {
            // The status is read back from the service rather than from the awaited call, so a
            // failed check shows whatever message the service last recorded.
            m_updateStatusLabel.Text = UpdateManifestService.LastStatusMessage;
            m_checkUpdatesButton.Enabled = true;
        }
    }

    private static LinkLabel CreateLink(string text, string url)
    {
        // The 16-pixel right margin spaces the links apart in their flow panel; the 8-pixel top
        // margin moves them down a little.
        var link = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(0, 8, 16, 0) };
        link.LinkClicked += (_, _) => OpenUrl(url);
        return link;
    }

    private static void OpenUrl(string url)
    {
        // Blank URLs are ignored without logging.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the URL with its associated handler, the default
            // browser for web addresses, instead of trying to start it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed launch is logged only; nothing is shown to the user.
            PropertyToolsLog.Write(nameof(AboutDialog), $"Opening '{url}' failed.", ex);
        }
    }
}
