/*
 * Revit command that reuses its base class, changing only the tab index.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace VALVINO
{
    /// <summary>
    /// Manual mode means Revit starts no transaction for this command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class OpenDeltaCheckerCommand : BimComposerCommandBase
    {
        protected override int TabIndex => 3; // Standard extractor
    }
}
