/*
 * Lists the commanders held in a shared memories dictionary and wires the list's edit and create
 * events to a commander editor dialog. The handlers change that dictionary in place: editing can
 * refresh or delete an entry, and creating adds a new key and memory to both the dictionary and
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Memories;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages
{
    internal partial class ApiKeysSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        public ApiKeysSettingsPageControl()
        {
            InitializeComponent();
        }

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
        }

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // Entries whose key has a null or empty commander name are left out; each
                // remaining pair becomes one list item.
                lstCommanderApiKeys.SetItems(memories
                    .Where(kv => !string.IsNullOrEmpty(kv.Key.CommanderName)),
                    kv => new CommanderApiListItem(kv.Key, kv.Value));

                lstCommanderApiKeys.EditingItem += (s, ea) =>
                {
                    var item = ea.Item;
                    if (item == null) return;

                    using var dlg = new CmdrEditorForm(item.Key, item.Memory);
                    // OK is checked before DeleteRequested, so a dialog closed with OK keeps the
                    // entry even if a delete was flagged.
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        lstCommanderApiKeys.Items.ResetBindings();
                        ea.Handled = true;
                        return;
                    }

                    if (dlg.DeleteRequested)
                    {
                        // The entry is removed from the dictionary and from the list separately,
                        // each guarded so a failure in one still lets the other run.
                        try { memories.Remove(item.Key); } catch { }
                        try { lstCommanderApiKeys.Items.Remove(item); } catch { }
                        ea.Handled = true;
                        return;
                    }

                    ea.Handled = true;
                };

                lstCommanderApiKeys.CreatingItem += (s, ea) =>
                {
                    // The dialog needs a key and memory to edit, so a blank placeholder is built;
                    // nothing is stored unless the dialog returns OK with a non-blank name.
                    var temporaryKey = new MemoryKey
                    {
                        CommanderName = string.Empty,
                        Platform = "pc",
                        IsBetaAccount = false
                    };
                    var temporaryMemory = new Memory(temporaryKey.CommanderName, temporaryKey.Platform);

                    using var dlg = new CmdrEditorForm(temporaryKey, temporaryMemory);
                    if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.DeleteRequested)
                    {
                        ea.CreatedItem = null;
                        return;
                    }

                    var commanderName = dlg.CommanderName;
                    if (string.IsNullOrWhiteSpace(commanderName))
                    {
                        ea.CreatedItem = null;
                        return;
                    }

                    // A blank platform falls back to pc: a dialog returning name Alpha with an
                    // empty platform yields the key Alpha, pc, not beta.
                    var platform = string.IsNullOrWhiteSpace(dlg.Platform) ? "pc" : dlg.Platform;
                    var key = new MemoryKey
                    {
                        CommanderName = commanderName,
                        Platform = platform,
                        IsBetaAccount = false
                    };

                    temporaryMemory.Name = commanderName;
                    temporaryMemory.Platform = platform;
                    // The indexer replaces any existing entry with an equal key.
                    memories[key] = temporaryMemory;
                    ea.CreatedItem = new CommanderApiListItem(key, temporaryMemory);
                };
            }
            catch (Exception ex)
            {
                // Any exception while filling the list or hooking events is only traced, so the
                // page still opens.
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
