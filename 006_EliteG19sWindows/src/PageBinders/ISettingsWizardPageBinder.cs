using System.Collections.Generic;
using EliteG19s.Memories;

namespace EliteG19s.Windows.PageBinders
{
    /// <summary>
    /// A settings wizard page: the wizard loads it from the options on entry and applies it back on
    /// Next or Finish.
    /// </summary>
    internal interface ISettingsWizardPageBinder
    {
        void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories);
        void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories);
    }
}
