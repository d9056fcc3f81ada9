using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Xunit;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALVINO.Tests;

/// <summary>Opens a copy of a sample model and the main window on it, as the host does, and
/// calls the window's own handlers; dialogs that open meanwhile are answered and recorded.</summary>
public sealed class Harness : IDisposable
{
    public static readonly string Models = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models");
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "valvino-" + Guid.NewGuid().ToString("N"));
    public readonly RevitApp App = new();
    public Document Doc = null!;
    public MainForm Form = null!;
    /// <summary>Texts of the dialogs shown, in order.</summary>
    public readonly List<string> Dialogs = new();
    /// <summary>How the next dialogs are answered.</summary>
    public DialogResult Answer = DialogResult.OK;
    /// <summary>Paths that the next file or folder dialogs choose, in order.</summary>
    public readonly Queue<string> Files = new();
    /// <summary>Run on the next dialog of the add-in's own (not a message box) before it is answered.</summary>
    public Action<Form>? OnDialog;
    readonly Timer timer = new() { Interval = 50 };

    public Harness(string model = "progetto.rvt", int tab = 0)
    {
        Directory.CreateDirectory(Dir);
        foreach (string f in Directory.GetFiles(Models)) File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
        timer.Tick += (_, _) => CloseDialogs();
        timer.Start();
        Doc = App.OpenDocumentFile(Path.Combine(Dir, model));
        Open(tab);
    }

    public string PathOf(string file) => Path.Combine(Dir, file);

    /// <summary>Opens the window on a tab, as the commands do.</summary>
    public void Open(int tab)
    {
        Form = new MainForm(Doc);
        Form.SelectComposerTab(tab);
        Form.Show();
        Application.DoEvents();
    }

    /// <summary>Closes the window (which saves its state), saves the model and opens it again.</summary>
    public void Reopen(int tab)
    {
        Form.Close();
        Form.Dispose();
        Doc.Save();
        Doc.Close(false);
        Doc = App.OpenDocumentFile(Doc.PathName);
        Open(tab);
    }

    public object? Call(string method, params object?[] args)
    {
        MethodInfo m = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .First(x => x.Name == method && x.GetParameters().Length == args.Length);
        try
        {
            object? result = m.Invoke(Form, args);
            Application.DoEvents();
            return result;
        }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    /// <summary>Runs a button's click handler.</summary>
    public void Click(string handler) => Call(handler, Form, EventArgs.Empty);

    public T Get<T>(string field) => (T)Field(field).GetValue(Form)!;
    public void Set(string field, object? value) => Field(field).SetValue(Form, value);
    static FieldInfo Field(string name) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;

    public List<T> All<T>() where T : Element => new FilteredElementCollector(Doc).OfClass(typeof(T)).Cast<T>().ToList();

    public string Write(string file, params string[] lines)
    {
        File.WriteAllLines(PathOf(file), lines);
        return PathOf(file);
    }

    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    void CloseDialogs()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (f is MainForm || !f.Modal) continue;
            if (f.GetType().GetField("owner", Private)?.GetValue(f) is FileDialog fd)
            {
                if (Files.Count > 0)
                {
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private)!.GetValue(fd)).Text = Files.Dequeue();
                    ((Button)typeof(FileDialog).GetField("openSaveButton", Private)!.GetValue(fd)).PerformClick();
                }
                else f.DialogResult = DialogResult.Cancel;
                continue;
            }
            if (f.GetType().GetField("owner", Private)?.GetValue(f) is FolderBrowserDialog fb)
            {
                if (Files.Count > 0) { fb.SelectedPath = Files.Dequeue(); f.DialogResult = DialogResult.OK; }
                else f.DialogResult = DialogResult.Cancel;
                continue;
            }
            string? box = f.GetType().GetField("msgbox_text", Private)?.GetValue(f) as string;
            Action<Form>? hook = OnDialog;
            if (box == null && hook != null) { OnDialog = null; hook(f); }
            Dialogs.Add(box ?? f.Text);
            f.DialogResult = Answer;
        }
    }

    public void Dispose()
    {
        timer.Stop();
        if (!Form.IsDisposed) { Form.Close(); Form.Dispose(); }
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
