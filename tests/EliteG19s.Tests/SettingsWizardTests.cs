using System.Reflection;
using System.Threading;
using EliteG19s.Memories;
using EliteG19s.Windows.Controls;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Tests;

// Part 006: the settings wizard as Program.Main shows it: pages load from the options, Finish saves what they changed;
// a first start's wizard, cancelled, ends that start and opens again on the next.
public class SettingsWizardTests
{
    [Fact]
    public void WizardLoadsAPageFromTheOptionsAndFinishSavesItsChange()
    {
        int loaded = -1;
        WithWizard(new JObject
        {
            ["SpaceTrafficControlOptions"] = new JObject { ["CMDRVoiceOverrides"] = new JObject { ["Jameson"] = "fr-FR" } },
        }, (wizard, pages, options) =>
        {
            // Next through the pages; on the CMDR voice overrides page, Add a row to the one loaded from the options.
            NextThroughPages(wizard, pages, page =>
            {
                if (page?.GetType().Name == "CmdrVoiceOverridesSettingsPageControl")
                {
                    var list = (ReorderableListControl<CmdrVoiceOverrideListItem, CmdrVoiceOverride>)page.GetType().GetProperty("CmdrVoiceOverridesList").GetValue(page);
                    loaded = list.Items.Count;
                    list.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Add").PerformClick();
                }
            });
        }, (data, options) =>
        {
            Assert.Equal(1, loaded);
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(data, "options.json")))["SpaceTrafficControlOptions"]?["CMDRVoiceOverrides"];
            Assert.Equal("fr-FR", (string)saved?["Jameson"]);
            Assert.Equal("en-US", (string)saved?["New CMDR"]);
        });
    }

    [Fact]
    public void WizardFinishKeepsStoredSettingsAndEveryAddedVoice()
    {
        WithWizard(new JObject
        {
            ["DisplayOptions"] = new JObject { ["DisplayEveryFrame"] = 0, ["UseUniqueWindowTitle"] = true },
            ["BassShaker"] = new JObject { ["StereoBalance"] = -0.5, ["Channels"] = 2 },
            ["SpaceTrafficControlOptions"] = new JObject { ["PinnedStationVoices"] = new JObject { ["Jameson Memorial"] = "en-GB" } },
        }, (wizard, pages, options) =>
        {
            // Next through the pages; on the voices page, Add two voices without renaming them.
            NextThroughPages(wizard, pages, page =>
            {
                if (page?.GetType().Name == "VoicesSettingsPageControl")
                {
                    var list = (Control)page.GetType().GetProperty("VoicesList").GetValue(page);
                    var add = list.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Add");
                    add.PerformClick();
                    add.PerformClick();
                }
            });
        }, (data, options) =>
        {
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(data, "options.json")));
            Assert.True((bool)saved["DisplayOptions"]["UseUniqueWindowTitle"]);
            Assert.Equal(-0.5, (double)saved["BassShaker"]["StereoBalance"]);
            Assert.Equal(2, (int)saved["BassShaker"]["Channels"]);
            Assert.Equal("en-GB", (string)saved["SpaceTrafficControlOptions"]["PinnedStationVoices"]?["Jameson Memorial"]);
            // New voices keep their default settings, which the file leaves out; the options the program runs on hold them.
            Assert.Equal(2, options.SpaceTrafficControlOptions.VoiceOptions.Count);
        });
    }

    [Fact]
    public void OneWheelNotchOverAScrolledPageControlScrollsOneNotch()
    {
        int moved = 0, notch = 0;
        WithWizard(new JObject(), (wizard, pages, options) =>
        {
            var next = (Button)Field(wizard, "btnNext");
            int i = 0;
            for (; pages[i]?.GetType().Name != "CameraSettingsPageControl"; i++) next.PerformClick();
            Application.DoEvents();
            var panel = (EliteScrollPanel)Field(pages[i], "scrollPanelCamera");
            var box = Descendants(panel).OfType<CheckBox>().First(c => c.Visible);
            int top = panel.PointToClient(box.PointToScreen(Point.Empty)).Y;
            // Scroll down one notch (a negative delta) over the check box.
            var wheel = Message.Create(box.Handle, 0x020A, (IntPtr)(-120 << 16), IntPtr.Zero);
            typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, [wheel]);
            Application.DoEvents();
            moved = top - panel.PointToClient(box.PointToScreen(Point.Empty)).Y;
            notch = panel.Font.Height * SystemInformation.MouseWheelScrollLines;
        }, (data, options) => Assert.Equal(notch, moved));
    }

    /// <summary>
    /// Writes the stored options into a fresh data folder, opens the settings wizard on them on an STA thread and lets
    /// drive work its pages; check then reads the folder and the options the wizard ran on, before the folder goes.
    /// </summary>
    private static void WithWizard(JObject stored, Action<Form, UserControl[], EliteG19sOptions> drive, Action<string, EliteG19sOptions> check)
    {
        string data = Path.Combine(Path.GetTempPath(), "eliteg19s-wizard-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        stored.AddFirst(new JProperty("JournalsFolder", data));
        stored.AddFirst(new JProperty("Version", "1.0"));
        File.WriteAllText(Path.Combine(data, "options.json"), stored.ToString());
        Exception failure = null;
        EliteG19sOptions options = null;
        var ui = new Thread(() =>
        {
            try
            {
                string[] args = ["--portable", data];
                options = new EliteG19sOptions(new Version(1, 0), args);
                var memories = new MemoryManager(options.DataFolder, options);
                using var wizard = (Form)Activator.CreateInstance(Type.GetType("EliteG19s.Windows.SettingsWizardForm, EliteG19s.Windows", true), options, memories.Memories);
                wizard.Show();
                drive(wizard, (UserControl[])Field(wizard, "pages"), options);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(120000), "the wizard did not finish");
        try
        {
            Assert.Null(failure);
            check(data, options);
        }
        finally
        {
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }

    /// <summary>Clicks Next through every page until the wizard finishes, handing each page to onPage first.</summary>
    private static void NextThroughPages(Form wizard, UserControl[] pages, Action<UserControl> onPage)
    {
        var next = (Button)Field(wizard, "btnNext");
        for (int i = 0; i < pages.Length && wizard.DialogResult != DialogResult.OK; i++)
        {
            Application.DoEvents();
            onPage(pages[i]);
            next.PerformClick();
        }
        Assert.Equal(DialogResult.OK, wizard.DialogResult);
    }

    private static IEnumerable<Control> Descendants(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    [Fact]
    public void FirstStartWizardCancelledOpensAgainOnTheNextStart()
    {
        string data = Path.Combine(Path.GetTempPath(), "eliteg19s-first-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        var main = Type.GetType("EliteG19s.Windows.Program, EliteG19s.Windows", true).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        try
        {
            // Program.Main on an empty data folder twice, the user cancelling the wizard each time.
            for (int start = 1; start <= 2; start++)
            {
                var ui = new Thread(() => main.Invoke(null, [new[] { "--portable", data }])) { IsBackground = true };
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Form wizard = null;
                Assert.True(Eventually(() => (wizard = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "SettingsWizardForm")) != null), $"start {start} shows no wizard");
                wizard.Invoke(new Action(() => ((Button)Field(wizard, "btnCancel")).PerformClick()));
                Assert.True(ui.Join(30000), $"start {start} went on after the wizard was cancelled");
            }
        }
        finally
        {
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }

    private static bool Eventually(Func<bool> condition)
    {
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; Thread.Sleep(100))
        {
            try { if (condition()) return true; }
            catch (InvalidOperationException) { }
        }
        return false;
    }

    private static object Field(object target, string name) => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
}
