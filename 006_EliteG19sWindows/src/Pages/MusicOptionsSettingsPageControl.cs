/*
 * Binds ten music checkboxes from the designer half of this partial class to the Music section of
 * the options, as one settings wizard page. LoadFromOptions copies each stored flag into its
 * checkbox and ApplyToOptions copies it back, so both lists must change together when a setting is
 * added. Neither method reads the memories dictionary.
 */
using EliteG19s.Memories;
using EliteG19s.Windows.PageBinders;
using System.Collections.Generic;

namespace EliteG19s.Windows.Pages
{
    internal partial class MusicOptionsSettingsPageControl : System.Windows.Forms.UserControl, ISettingsWizardPageBinder
    {
        public MusicOptionsSettingsPageControl()
        {
            // Must run before either binder method, since it creates the checkboxes they read and
            // write.
            InitializeComponent();
        }

        /// <summary>
        /// Overwrites all ten Music flags with the current checkbox states.
        /// </summary>
        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            options.Music.PauseInDanger = chkPauseMusicOnDanger.Checked;
            options.Music.PauseInNormalSpace = chkPauseMusicOnNormalSpace.Checked;
            options.Music.PauseInVessel = chkPauseMusicOnVessel.Checked;
            options.Music.PauseOnFoot = chkPauseMusicOnFoot.Checked;
            // The FSD jump checkbox feeds PauseOnJump; UI and option names differ here and for
            // docked.
            options.Music.PauseOnJump = chkPauseMusicOnFSDJump.Checked;
            options.Music.PauseOnSpeech = chkPauseMusicOnSpeech.Checked;
            options.Music.PauseOnTraffic = chkPauseMusicOnTraffic.Checked;
            options.Music.PauseWhileDocked = chkPauseMusicOnDocked.Checked;
            options.Music.EnableSongTicker = chkShowSongTicker.Checked;
            options.Music.AutoShowVisualization = chkAutoShowVisualization.Checked;
        }

        /// <summary>
        /// A load followed by an apply with no user edits leaves all ten flags unchanged.
        /// </summary>
        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            chkPauseMusicOnDanger.Checked = options.Music.PauseInDanger;
            chkPauseMusicOnNormalSpace.Checked = options.Music.PauseInNormalSpace;
            chkPauseMusicOnVessel.Checked = options.Music.PauseInVessel;
            chkPauseMusicOnFoot.Checked = options.Music.PauseOnFoot;
            chkPauseMusicOnFSDJump.Checked = options.Music.PauseOnJump;
            chkPauseMusicOnSpeech.Checked = options.Music.PauseOnSpeech;
            chkPauseMusicOnTraffic.Checked = options.Music.PauseOnTraffic;
            chkPauseMusicOnDocked.Checked = options.Music.PauseWhileDocked;
            chkShowSongTicker.Checked = options.Music.EnableSongTicker;
            chkAutoShowVisualization.Checked = options.Music.AutoShowVisualization;
        }
    }
}
