using System.Windows.Forms;
using EliteG19s.Radio;

namespace EliteG19s.Windows
{
    internal class RadioStationEditorForm : EditorFormBase
    {
        private readonly RadioStation station;
        private readonly TextBox txtName;
        private readonly TextBox txtUrl;

        public RadioStationEditorForm(RadioStation station) : base("Edit radio station")
        {
            this.station = station;
            txtName = AddField("Name", station.Name);
            txtUrl = AddField("Stream URL", station.Url?.ToString());
        }

        protected override void Apply()
        {
            station.Name = txtName.Text;
            station.Url = ToUri(txtUrl.Text);
        }
    }
}
