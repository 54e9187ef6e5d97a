using System.Windows.Forms;
using EliteG19s.Memories;

namespace EliteG19s.Windows
{
    /// <summary>
    /// Edits a commander's EDSM and Inara API keys. Name and platform form the memory key, so they
    /// can be typed only for a new commander (empty name).
    /// </summary>
    internal class CmdrEditorForm : EditorFormBase
    {
        private readonly Memory memory;
        private readonly TextBox txtName;
        private readonly ComboBox cmbPlatform;
        private readonly TextBox txtEdsm;
        private readonly TextBox txtInara;

        public CmdrEditorForm(MemoryKey key, Memory memory) : base("Commander API keys")
        {
            this.memory = memory;
            bool isNew = string.IsNullOrEmpty(key.CommanderName);
            txtName = AddField("CMDR name", key.CommanderName);
            txtName.ReadOnly = !isNew;
            cmbPlatform = AddField("Platform", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Enabled = isNew });
            cmbPlatform.Items.AddRange(new object[] { "pc", "xbox", "psn" });
            cmbPlatform.SelectedItem = string.IsNullOrEmpty(key.Platform) ? "pc" : key.Platform;
            txtEdsm = AddField("EDSM API key", memory.EDSMApiKey);
            txtInara = AddField("Inara API key", memory.InaraApiKey);
        }

        public string CommanderName => txtName.Text.Trim();

        public string Platform => cmbPlatform.SelectedItem as string;

        protected override void Apply()
        {
            memory.EDSMApiKey = string.IsNullOrWhiteSpace(txtEdsm.Text) ? null : txtEdsm.Text.Trim();
            memory.InaraApiKey = string.IsNullOrWhiteSpace(txtInara.Text) ? null : txtInara.Text.Trim();
        }
    }
}
