/*
 * Lets the user choose a music folder and an audiobook folder, either by typing into two text
 * boxes or through a folder dialog opened by each Browse button. LoadFromOptions fills the boxes
 * from options.Music, and ApplyToOptions copies the box text back. Between those two calls, the
 * text boxes alone hold the edited paths.
 */
namespace EliteG19s.Windows.Pages;

using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using EliteG19s;
using EliteG19s.Memories;
using EliteG19s.Windows.PageBinders;

internal partial class AudioFoldersSettingsPageControl : UserControl, ISettingsWizardPageBinder
{
    public AudioFoldersSettingsPageControl()
    {
        // Builds the controls and attaches both Browse click handlers. The accessor properties
        // below return null fields until this has run.
        this.InitializeComponent();
    }

    public Controls.InfoControl HelpControl => this.infoAudioFoldersHelp;
    public TextBox MusicFolderTextBox => this.txtMusicFolder;
    public TextBox AudiobookFolderTextBox => this.txtAudiobookFolder;
    public Button BrowseMusicFolderButton => this.btnBrowseMusicFolder;
    public Button BrowseAudiobookFolderButton => this.btnBrowseAudiobookFolder;

    private void btnBrowseMusicFolder_Click(object sender, EventArgs e)
    {
        try
        {
            // The dialog opens at the box's current path when that directory exists.
            // Directory.Exists returns false for null or empty text, so a blank box falls back to
            // the user's Music folder.
            using var dialog = new FolderBrowserDialog
            {
                Description = "Select folder containing local music files",
                SelectedPath = Directory.Exists(this.MusicFolderTextBox?.Text) 
                    ? this.MusicFolderTextBox.Text
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                ShowNewFolderButton = false
            };

            // Only OK updates the box; cancelling leaves any typed path unchanged.
            if (dialog.ShowDialog(this) == DialogResult.OK && this.MusicFolderTextBox != null)
            {
                this.MusicFolderTextBox.Text = dialog.SelectedPath;
            }
        }
        catch (Exception ex)
        {
            // Failures are traced rather than rethrown, so a failed Browse click leaves the page
            // running.
            Trace.TraceError($"Error selecting music folder: {ex.Message}");
        }
    }

    private void btnBrowseAudiobookFolder_Click(object sender, EventArgs e)
    {
        try
        {
            // An audiobook path that is blank or missing also falls back to the Music folder, not
            // a separate location.
            using var dialog = new FolderBrowserDialog
            {
                Description = "Select folder containing your audiobooks",
                SelectedPath = Directory.Exists(this.AudiobookFolderTextBox?.Text)
                    ? this.AudiobookFolderTextBox.Text
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                ShowNewFolderButton = false
            };

            if (dialog.ShowDialog(this) == DialogResult.OK && this.AudiobookFolderTextBox != null)
            {
                this.AudiobookFolderTextBox.Text = dialog.SelectedPath;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Error selecting audiobook folder: {ex.Message}");
        }
    }

    #region ISettingsWizardPageBinder

    public void LoadFromOptions(EliteG19sOptions options, System.Collections.Generic.Dictionary<MemoryKey, Memory> memories)
    {
        this.txtAudiobookFolder.Text = options.Music.AudiobookFolder;
        this.txtMusicFolder.Text = options.Music.DefaultFolder;
    }

    public void ApplyToOptions(EliteG19sOptions options, System.Collections.Generic.Dictionary<MemoryKey, Memory> memories)
    {
        // Box text is stored as typed, with no check that the directory exists.
        options.Music.AudiobookFolder = this.txtAudiobookFolder.Text;
        options.Music.DefaultFolder = this.txtMusicFolder.Text;
    }

    #endregion
}
