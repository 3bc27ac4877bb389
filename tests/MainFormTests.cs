using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CalibLightControl.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void J1_StartsWithThreeTabsInTheSavedLanguage()
        {
            foreach (var lang in new[] { new[] { "en", "Control", "Connection", "Settings" }, new[] { "fr", "Contrôle", "Connexion", "Configuration" } })
            {
                Ui.WriteSettings("Lang=" + lang[0]);
                Ui.Run(async () =>
                {
                    using (MainForm f = Ui.NewMainForm())
                    {
                        await Task.Delay(100);
                        var tabs = Ui.Find<TabControl>(f, "tabMain").TabPages.Cast<TabPage>().Select(t => t.Text).ToArray();
                        Assert.Equal(lang.Skip(1).ToArray(), tabs);
                        Assert.Equal("CalibLight Control V1.3.3", f.Text);
                        Assert.Contains("CalibLight Control V1.3.3", Ui.Console(f));
                    }
                });
            }
            Lang.Set("en");
        }
    }
}
