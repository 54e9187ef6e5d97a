/*
 * Copies MQTT settings between the options object and this page's controls, in both directions.
 * LoadFromOptions fills the checkbox, text boxes and port spinner from the options' Mqtt section.
 * ApplyToOptions writes them back, creating that section first when it is null. Neither method
 * uses the memories dictionary, and each logs any exception instead of rethrowing it.
 */
using EliteG19s.Options;
using EliteG19s.Memories;
using EliteG19s.Windows.PageBinders;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using EliteG19s.Windows.Controls;

namespace EliteG19s.Windows.Pages
{
    internal partial class MqttSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        public MqttSettingsPageControl()
        {
            // The accessor properties return the fields created here, so they are null until this
            // call has run.
            InitializeComponent();
        }

        public InfoControl HelpControl => infoMQTTHelp;
        public EliteCheckBox MqttEnabledCheckBox => chkMqttEnabled;
        public TextBox MqttBrokerTextBox => txtMqttBroker;
        public NumericUpDown MqttPortControl => numMqttPort;
        public TextBox MqttUsernameTextBox => txtMqttUsername;
        public TextBox MqttPasswordTextBox => txtMqttPassword;
        public TextBox MqttTopicBaseTextBox => txtMqttTopicBase;

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // A null section leaves the designer defaults in place, such as port 1883.
                if (options.Mqtt != null)
                {
                    MqttEnabledCheckBox.Checked = options.Mqtt.IsEnabled;
                    MqttBrokerTextBox.Text = options.Mqtt.Broker;
                    // A port outside 0–65535, e.g. 70000, makes the Value setter throw, so the
                    // username, password and topic base are then not loaded.
                    MqttPortControl.Value  = Convert.ToDecimal(options.Mqtt.Port);
                    MqttUsernameTextBox.Text = options.Mqtt.Username;
                    MqttPasswordTextBox.Text = options.Mqtt.Password;
                    MqttTopicBaseTextBox.Text = options.Mqtt.TopicBase;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                options.Mqtt ??= new EliteG19s.Options.MqttOptions();
                options.Mqtt.IsEnabled   = MqttEnabledCheckBox.Checked;
                options.Mqtt.Broker      = MqttBrokerTextBox.Text;
                // The spinner bounds the value to 0–65535, which always fits an int.
                options.Mqtt.Port        = Convert.ToInt32(MqttPortControl.Value);
                options.Mqtt.Username    = MqttUsernameTextBox.Text;
                options.Mqtt.Password    = MqttPasswordTextBox.Text;
                options.Mqtt.TopicBase   = MqttTopicBaseTextBox.Text;
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }
    }
}
