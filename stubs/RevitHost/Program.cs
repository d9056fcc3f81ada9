// A stand-in host that plays Revit's part for the add-in here (see the README); it is not Revit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost;

public sealed class LoadedAddin(IExternalApplication application, UIControlledApplication ui, Result startup, Assembly assembly)
{
    public IExternalApplication Application { get; } = application;
    public UIControlledApplication UI { get; } = ui;
    public Result StartupResult { get; } = startup;
    public Assembly Assembly { get; } = assembly;
}

public static class HostRunner
{
    /// <summary>VALVINO.addin beside the host, else the add-in's build output found above it.</summary>
    public static string? DefaultManifest()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string beside = Path.Combine(dir, "VALVINO.addin");
        if (File.Exists(beside)) return beside;
        string[] configs = [new DirectoryInfo(dir).Parent?.Name ?? "Release", "Release", "Debug"];
        for (DirectoryInfo? d = new(dir); d != null; d = d.Parent)
            foreach (string config in configs)
            {
                string path = Path.Combine(d.FullName, "src", "bin", config, "net48", "VALVINO.addin");
                if (File.Exists(path)) return path;
            }
        return null;
    }

    /// <summary>Reads the manifest, loads its assembly and application class, and calls OnStartup.</summary>
    public static LoadedAddin LoadAddin(string manifestPath)
    {
        manifestPath = Path.GetFullPath(manifestPath);
        // Only the first AddIn element whose Type is Application is loaded here, while Revit loads
        // every AddIn entry in a manifest, including Command entries.
        XElement addIn = XDocument.Load(manifestPath).Root!.Elements("AddIn")
            .First(e => (string?)e.Attribute("Type") == "Application");
        string assemblyPath = Path.Combine(Path.GetDirectoryName(manifestPath)!, addIn.Element("Assembly")!.Value.Trim());
        Assembly assembly = Assembly.LoadFrom(assemblyPath);
        Type type = assembly.GetType(addIn.Element("FullClassName")!.Value.Trim(), true)!;
        var application = (IExternalApplication)Activator.CreateInstance(type)!;
        var ui = new UIControlledApplication();
        return new LoadedAddin(application, ui, application.OnStartup(ui), assembly);
    }

    public static IEnumerable<PushButton> Buttons(UIControlledApplication ui) =>
        ui.RibbonTabs.SelectMany(ui.GetRibbonPanels).SelectMany(p => p.GetItems()).OfType<PushButton>();

    /// <summary>The command class by its full name, or by its short name, in the assembly given.</summary>
    public static Type? FindCommandType(string assemblyPath, string className)
    {
        try
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            // The short-name fallback goes beyond Revit, which finds a command class only by the
            // full class name given in the manifest or button data.
            Type? type = assembly.GetType(className) ?? assembly.GetTypes().FirstOrDefault(t => t.Name == className);
            return type != null && typeof(IExternalCommand).IsAssignableFrom(type) && !type.IsAbstract ? type : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Runs a command as Revit does; an exception in it becomes Failed with its message.</summary>
    public static Result RunCommand(string assemblyPath, string className, UIApplication uiApp, out string message)
    {
        message = "";
        Type? type = FindCommandType(assemblyPath, className);
        if (type == null)
        {
            message = "Command class not found: " + className + " in " + assemblyPath;
            return Result.Failed;
        }
        try
        {
            // The command class's Transaction attribute is never read here, while Revit refuses to
            // run a command class that lacks the attribute and applies the mode it names.
            var command = (IExternalCommand)Activator.CreateInstance(type)!;
            return command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            message = ex.GetType().Name + ": " + ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>What Revit does on closing: OnShutdown, then the active model is saved.</summary>
    public static Result Shutdown(LoadedAddin addin, UIApplication uiApp)
    {
        // Revit asks whether to save a modified model when it closes, while this saves the active
        // model after OnShutdown without asking.
        Result result = addin.Application.OnShutdown(addin.UI);
        uiApp.ActiveUIDocument?.Document.Save();
        return result;
    }
}

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        string? manifest = null, command = null, model = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--addin" && i + 1 < args.Length) manifest = args[++i];
            else if (args[i] == "--command" && i + 1 < args.Length) command = args[++i];
            else if (!args[i].StartsWith("--")) model = args[i];
            else
            {
                Console.Error.WriteLine("usage: RevitHost.exe [--addin PATH.addin] [--command CLASSNAME] [MODEL.rvt]");
                return 2;
            }
        }
        manifest ??= HostRunner.DefaultManifest();
        if (manifest == null || !File.Exists(manifest))
        {
            Console.Error.WriteLine("Add-in manifest not found: " + (manifest ?? "VALVINO.addin"));
            return 2;
        }

        Application.EnableVisualStyles();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Console.Error.WriteLine(e.Exception);
            Report(null, "Error", e.Exception.GetType().Name + ": " + e.Exception.Message);
        };
        LoadedAddin addin = HostRunner.LoadAddin(manifest);
        var uiApp = new UIApplication(new RevitApp());
        if (model != null) uiApp.OpenAndActivateDocument(model);

        if (command != null)
        {
            PushButton? button = HostRunner.Buttons(addin.UI).FirstOrDefault(b => b.ClassName == command);
            bool ok = Run(null, button?.AssemblyName ?? addin.Assembly.Location, button?.ClassName ?? command, uiApp);
            HostRunner.Shutdown(addin, uiApp);
            return ok ? 0 : 1;
        }

        Application.Run(HostWindow(addin, uiApp));
        HostRunner.Shutdown(addin, uiApp);
        return 0;
    }

    private static bool Run(Form? owner, string assemblyPath, string className, UIApplication uiApp)
    {
        Result result = HostRunner.RunCommand(assemblyPath, className, uiApp, out string message);
        // Cancelled counts as success here, and nothing is undone for Cancelled or Failed, while
        // Revit rolls back a command's changes when it returns either result.
        if (result != Result.Failed) return true;
        Report(owner, className, message);
        return false;
    }

    private static void Report(Form? owner, string title, string message)
    {
        Console.Error.WriteLine(title + ": " + message);
        MessageBox.Show(owner is { IsDisposed: false } ? owner : null, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private static Form HostWindow(LoadedAddin addin, UIApplication uiApp)
    {
        var form = new Form
        {
            Text = "Revit stand-in - " + (uiApp.ActiveUIDocument?.Document.Title ?? "no model open"),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            StartPosition = FormStartPosition.CenterScreen,
        };
        var flow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
        var tips = new ToolTip();
        foreach (string tab in addin.UI.RibbonTabs)
            foreach (RibbonPanel panel in addin.UI.GetRibbonPanels(tab))
            {
                flow.Controls.Add(new Label { Text = tab + "\n" + panel.Name, AutoSize = true, Margin = new Padding(4, 12, 12, 4) });
                foreach (PushButton button in panel.GetItems().OfType<PushButton>())
                {
                    var b = new Button { Text = button.ItemText, Size = new System.Drawing.Size(110, 52) };
                    tips.SetToolTip(b, button.ToolTip);
                    b.Click += (_, _) => Run(form, button.AssemblyName, button.ClassName, uiApp);
                    flow.Controls.Add(b);
                }
            }
        form.Controls.Add(flow);
        return form;
    }
}
