/*
 * A closing settings page that only shows fixed text. Its binder methods are empty, so loading or
 * applying options through it changes neither the options nor the memories.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using EliteG19s.Memories;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages
{
    internal partial class FinishSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        public FinishSettingsPageControl()
        {
            InitializeComponent();
        }

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
        }

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
        }
    }
}
