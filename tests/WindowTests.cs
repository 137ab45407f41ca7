/*
 * Checks the installer's window and embedded data through GalvevelInstaller. The non-public
 * InstallerWindow form is created by reflection, shown, and queried for its checklist, description
 * and preview button. Embedded preview images are decoded and size-checked, and Payload is read
 * for its two license texts.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void StartsWithDefaultModsAndShowsDetailsOfTheSelectedMod()
    {
        // The form type is not public, so it is found by reflection, and passing true to
        // CreateInstance allows a non-public constructor.
        var type = typeof(GalvevelInstaller).GetNestedType("InstallerWindow", BindingFlags.NonPublic);
        // Not disposed: under Mono the banner's Disposed handler finds its Image already cleared.
        var window = (Form)Activator.CreateInstance(type, true);
        window.Show();
        var modules = window.Controls.OfType<CheckedListBox>().Single();
        var description = window.Controls["ModuleDescription"];
        var preview = window.Controls.OfType<Button>().Single(b => b.Text == "View preview");
        // Checklist rows match Labels by index; every mod except these three starts checked.
        Assert.Equal(new[] { "Galvevel Clock", "Reticle Size Limit Remover", "Crew Book Auto Claim (Post-Progression)" },
            Enumerable.Range(0, modules.Items.Count).Where(i => !modules.GetItemChecked(i)).Select(i => GalvevelInstaller.Labels[i]));

        modules.SelectedIndex = Array.IndexOf(GalvevelInstaller.Labels, "Pet Gift Auto Claim");
        // Selecting a row sets the description, and the preview button shows only for mods that
        // have a preview image.
        Assert.Equal("Automatically collects available gifts from your Garage pet.", description.Text);
        Assert.True(preview.Visible);

        modules.SelectedIndex = Array.IndexOf(GalvevelInstaller.Labels, "Galvevel Clock");
        Assert.Equal("Displays the current time in the Garage.", description.Text);
        Assert.False(preview.Visible);
        window.Hide();
    }

    [Fact]
    public void PreviewResourcesLoadAsImages()
    {
        // A missing resource gives a null stream, so Image.FromStream throws and the test fails.
        foreach (var name in new[] { "pet-gifts", "clan-rewards", "crew-books" })
            using (var stream = typeof(GalvevelInstaller).Assembly.GetManifestResourceStream("Galvevel.Preview." + name + ".jpg"))
            using (var image = Image.FromStream(stream))
                Assert.True(image.Width > 0 && image.Width <= 1100 && image.Height <= 710);
    }

    [Fact]
    public void PayloadHoldsBothLicenseTexts()
    {
        // Payload maps relative file paths to their bytes, which are read here as UTF-8 text.
        var payload = GalvevelInstaller.Payload();
        Assert.Contains("personal, non-commercial", Encoding.UTF8.GetString(payload["GALVEVEL-LICENSE.txt"]));
        Assert.Contains("MIT License", Encoding.UTF8.GetString(payload["LICENSES/OpenWG-Gameface-MIT.txt"]));
    }
}
