/*
 * A fixed-size preparation dialog with a bold headline, a wrapping detail line and a marquee
 * progress bar, all starting from localized text. UpdateProgress overwrites each label from a
 * progress update, but only with values that are not null, empty or whitespace.
 */
using System.Drawing;
using System.Windows.Forms;
using Installer.Bootstrapper.Models;
using Installer.Bootstrapper.Services;

namespace Installer.Bootstrapper;

internal sealed class BootstrapPreparationForm : Form
{
    private readonly Label _headlineLabel;
    private readonly Label _detailLabel;
    private readonly ProgressBar _progressBar;

    public BootstrapPreparationForm(BootstrapLocalizationService localizer)
    {
        Text = localizer.Get("Title.Setup");
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Turning off ControlBox removes the title-bar close button and system menu, so only code
        // is expected to close this window.
        ControlBox = false;
        ShowInTaskbar = true;
        ClientSize = new Size(520, 142);

        _headlineLabel = new Label
        {
            AutoSize = false,
            Location = new Point(18, 18),
            Size = new Size(484, 22),
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
            Text = localizer.Get("Prepare.Step")
        };

        _detailLabel = new Label
        {
            AutoSize = false,
            Location = new Point(18, 50),
            Size = new Size(484, 38),
            Text = localizer.Get("Prepare.Detail")
        };

        // Marquee style animates without a percentage, so nothing here ever sets Value and
        // progress is shown only through the label texts.
        _progressBar = new ProgressBar
        {
            Location = new Point(18, 98),
            Size = new Size(484, 20),
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25
        };

        Controls.Add(_headlineLabel);
        Controls.Add(_detailLabel);
        Controls.Add(_progressBar);
    }

    public void UpdateProgress(BootstrapProgressUpdate update)
    {
        // A blank field keeps the previous text, which lets one update change just the headline or
        // just the detail.
        if (!string.IsNullOrWhiteSpace(update.Step))
        {
            _headlineLabel.Text = update.Step;
        }

        if (!string.IsNullOrWhiteSpace(update.Detail))
        {
            _detailLabel.Text = update.Detail;
        }
    }
}
