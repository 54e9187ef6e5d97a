using System.Windows.Forms;
using EliteG19s.Options;

namespace EliteG19s.Windows
{
    internal class NamedUrlEditorForm : EditorFormBase
    {
        private readonly NamedUrl item;
        private readonly TextBox txtName;
        private readonly TextBox txtUrl;

        public NamedUrlEditorForm(NamedUrl item) : base("Edit link")
        {
            this.item = item;
            txtName = AddField("Name", item.Name);
            txtUrl = AddField("URL", item.Url?.ToString());
        }

        protected override void Apply()
        {
            item.Name = txtName.Text;
            item.Url = ToUri(txtUrl.Text);
        }
    }
}
