/*
 * Five Revit commands open the same modal MainForm on the active document. They differ only in the
 * composer tab index they select before showing it, from 0 to 4. The ribbon application registers
 * each class by its full type name, so renaming a class or the namespace breaks the matching
 * button. Each command returns Succeeded once the dialog closes, whatever happened inside it.
 */
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VALVINO
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around Execute, so any model edits made through
    /// the form must start their own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class OpenAssignParametersCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // ActiveUIDocument is dereferenced directly, so this assumes a project is open when
            // the button is pressed.
            Document doc = commandData.Application.ActiveUIDocument.Document;

            using (MainForm form = new MainForm(doc))
            {
                // The tab is chosen before ShowDialog so the form opens on it. ShowDialog blocks
                // until the user closes the form, and then the using block disposes it.
                form.SelectComposerTab(0);
                form.ShowDialog();
            }

            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenFillParametersCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            using (MainForm form = new MainForm(doc))
            {
                form.SelectComposerTab(1);
                form.ShowDialog();
            }

            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenSmartLayoutCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            using (MainForm form = new MainForm(doc))
            {
                form.SelectComposerTab(2);
                form.ShowDialog();
            }

            return Result.Succeeded;
        }
    }


    [Transaction(TransactionMode.Manual)]
    public class OpenStandardsExtractorsCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            using (MainForm form = new MainForm(doc))
            {
                form.SelectComposerTab(3);
                form.ShowDialog();
            }

            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenReviewCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            using (MainForm form = new MainForm(doc))
            {
                // Index 4 is the highest tab index passed by these commands.
                form.SelectComposerTab(4);
                form.ShowDialog();
            }

            return Result.Succeeded;
        }
    }
}
