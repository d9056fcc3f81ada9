/*
 * Loads the add-in through its .addin manifest with HostRunner and checks what startup builds: one
 * ribbon tab, one panel and five push buttons in a fixed order, each resolving to a command type
 * of the loaded assembly, followed by a successful shutdown.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using RevitHost;
using Xunit;

namespace VALVINO.Tests;

public class RibbonTests
{
    [Fact]
    public void StartupBuildsTabAndPanelWithFiveCommandButtons()
    {
        // The manifest is expected next to the test binaries.
        string manifest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VALVINO.addin");
        LoadedAddin addin = HostRunner.LoadAddin(manifest);

        Assert.Equal(Result.Succeeded, addin.StartupResult);
        Assert.Equal(new[] { "VALVINO BIM Composer" }, addin.UI.RibbonTabs);
        RibbonPanel panel = Assert.Single(addin.UI.GetRibbonPanels("VALVINO BIM Composer"));
        Assert.Equal("Strumenti", panel.Name);
        var buttons = panel.GetItems().Cast<PushButton>().ToList();
        Assert.Equal(
            new[] { "VALVINO.OpenAssignParametersCommand", "VALVINO.OpenFillParametersCommand", "VALVINO.OpenSmartLayoutCommand",
                    "VALVINO.OpenStandardsExtractorsCommand", "VALVINO.OpenReviewCommand" },
            buttons.Select(b => b.ClassName));
        foreach (PushButton button in buttons)
        {
            Assert.Equal(addin.Assembly.Location, button.AssemblyName);
            Type? type = HostRunner.FindCommandType(button.AssemblyName, button.ClassName);
            Assert.NotNull(type);
            // Assert.Same checks that FindCommandType returns the very Type object of the loaded
            // assembly, not an equal type from another load of the file.
            Assert.Same(addin.Assembly.GetType(button.ClassName), type);
        }
        Assert.Equal(Result.Succeeded, addin.Application.OnShutdown(addin.UI));
    }
}
