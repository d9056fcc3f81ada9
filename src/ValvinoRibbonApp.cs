/*
 * At Revit startup this registers a ribbon tab and panel with five push buttons that launch
 * commands from this assembly, each with a tooltip and an icon drawn at runtime. Icons are painted
 * with GDI+ on a 32-unit grid and saved as PNG. They are then turned into a WPF BitmapImage and
 * assigned to the button, both through reflection. Any failure along that path leaves the button
 * without an icon and does not stop startup. The file also holds plain data holders, a
 * duplicate-type handler and an abstract command base that opens MainForm on a tab chosen by
 * subclasses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;

namespace VALVINO
{
    public partial class MainForm : Form
    {
    }

    /// <summary>
    /// When Revit reports type-name clashes during a copy between documents, this answers
    /// UseDestinationTypes, so the types already in the destination document are kept.
    /// </summary>
    public class ValvinoDuplicateTypeNamesHandler : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            return DuplicateTypeAction.UseDestinationTypes;
        }
    }

    /// <summary>
    /// Plain record with no behaviour. Category and Definition are Revit API objects, and the
    /// string fields stay null until assigned.
    /// </summary>
    public class RowData
    {
        public Category Categoria;
        public Definition Definizione;
        public string CategoriaCsv;
        public string IfcEntity;
        public string NomeParametro;
        public string Stato;
    }
    /// <summary>
    /// Holds a centre point as two doubles and a manual flag. No unit or range checks are made
    /// here.
    /// </summary>
    public class SheetViewPlacement
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public bool IsManual { get; set; }
    }

    /// <summary>
    /// Collections and most strings start initialised, so callers can add to ViewUniqueIds or the
    /// dictionaries without null checks. SheetName and Format have no initialiser and start null.
    /// Dictionary keys use the default case-sensitive string comparison.
    /// </summary>
    public class SheetLayoutData
    {
        public string SheetName { get; set; }
        public string SheetCode { get; set; } = "";
        public string SheetTitle { get; set; } = "";
        public string SheetNumber { get; set; } = "";
        public string Format { get; set; }
        public bool SelectedForOutput { get; set; }
        public string CreatedSheetUniqueId { get; set; } = "";
        public string LayoutStatus { get; set; } = "";
        public List<string> ViewUniqueIds { get; set; } = new List<string>();
        public Dictionary<string, int> ViewScales { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, string> SheetSpecificViewUniqueIds { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, SheetViewPlacement> ManualPlacements { get; set; } = new Dictionary<string, SheetViewPlacement>();
    }


    public class ValvinoRibbonApp : IExternalApplication
    {
        private const string RibbonTabName = "VALVINO BIM Composer";
        private const string RibbonPanelName = "Strumenti";

        public Result OnStartup(UIControlledApplication application)
        {
            // Any exception here is swallowed and startup goes on. GetOrCreatePanel then works on
            // whichever tab already holds that name.
            try
            {
                application.CreateRibbonTab(RibbonTabName);
            }
            catch
            {
                // La tab può esistere già.
            }

            RibbonPanel panel = GetOrCreatePanel(application);
            // Every button points at this same assembly. The command class names below must match
            // the full type names declared in VALVINO.cs.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // Buttons appear in the order of these calls. Each internal name must be unique within
            // the panel.
            AddRibbonButton(panel, "VALVINO_Assign_Params",
                "Assegna\nParametri",
                assemblyPath,
                "VALVINO.OpenAssignParametersCommand",
                "Carica txt/csv e assegna automaticamente i parametri condivisi.",
                "assign");

            // Four spacing calls separate the five buttons, with two separators each.
            AddRibbonSpacing(panel);

            AddRibbonButton(panel, "VALVINO_Fill_Params",
                "Compila\nParametri",
                assemblyPath,
                "VALVINO.OpenFillParametersCommand",
                "Compila parametri testuali, numerici e progressivi sulle famiglie selezionate.",
                "fill");

            AddRibbonSpacing(panel);

            AddRibbonButton(panel, "VALVINO_Smart_Sheets",
                "Smart\nLayout",
                assemblyPath,
                "VALVINO.OpenSmartLayoutCommand",
                "Crea, aggiorna, controlla ed esporta le tavole impaginate.",
                "sheet");

            AddRibbonSpacing(panel);

            AddRibbonButton(panel, "VALVINO_Standard_Extractor",
                "Standard\nextractor",
                assemblyPath,
                "VALVINO.OpenStandardsExtractorsCommand",
                "Importa standard di progetto da un modello Revit chiuso.",
                "standards");

            AddRibbonSpacing(panel);

            AddRibbonButton(panel, "VALVINO_Review",
                "Review",
                assemblyPath,
                "VALVINO.OpenReviewCommand",
                "Controlla i parametri compilati ed esporta il report xls.",
                "review");

            return Result.Succeeded;
        }

        /// <summary>
        /// Exceptions from AddSeparator are ignored, so a failed spacer never stops the remaining
        /// buttons from being added.
        /// </summary>
        private void AddRibbonSpacing(RibbonPanel panel)
        {
            try
            {
                // Due separator ripetuti producono uno spazio un po' più ampio,
                // utile per distinguere visivamente i gruppi principali.
                panel.AddSeparator();
                panel.AddSeparator();
            }
            catch
            {
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// An existing panel on the tab is reused when its name matches exactly and
        /// case-sensitively. A new panel is created only when none matches, which keeps startup
        /// from adding a second panel with the same name.
        /// </summary>
        private RibbonPanel GetOrCreatePanel(UIControlledApplication application)
        {
            foreach (RibbonPanel existingPanel in application.GetRibbonPanels(RibbonTabName))
            {
                if (existingPanel.Name == RibbonPanelName)
                    return existingPanel;
            }

            return application.CreateRibbonPanel(RibbonTabName, RibbonPanelName);
        }

        private void AddRibbonButton(
            RibbonPanel panel,
            string internalName,
            string buttonText,
            string assemblyPath,
            string commandClass,
            string tooltip,
            string iconKind)
        {
            // Binds the button to its command by assembly path and class-name string rather than
            // by a type reference.
            PushButtonData buttonData = new PushButtonData(
                internalName,
                buttonText,
                assemblyPath,
                commandClass);

            buttonData.ToolTip = tooltip;

            // Le API Revit moderne usano Image / LargeImage, non Icon.
            // Se non riconosciute (versioni diverse), il codice prosegue senza icona.
            TrySetRibbonIcon(buttonData, iconKind, 16, "Image");
            TrySetRibbonIcon(buttonData, iconKind, 32, "LargeImage");

            try
            {
                // AddItem returns a RibbonItem, and the cast with as means a non-PushButton result
                // skips the extra settings. Any exception is caught so the later buttons are still
                // added.
                PushButton button = panel.AddItem(buttonData) as PushButton;

                if (button != null)
                {
                    button.LongDescription = tooltip;

                    // The icons are applied again on the created PushButton. Each TrySetRibbonIcon
                    // call draws a new bitmap, so every button renders its icon four times, twice
                    // per size.
                    TrySetRibbonIcon(button, iconKind, 16, "Image");
                    TrySetRibbonIcon(button, iconKind, 32, "LargeImage");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the image by looking up a property by name through reflection. A target lacking
        /// that property, a null image or any exception all leave the button unchanged.
        /// </summary>
        private void TrySetRibbonIcon(object ribbonButtonObject, string kind, int size, string propertyName)
        {
            try
            {
                object imageSource = CreateRibbonIcon(kind, size);
                if (imageSource == null)
                    return;

                PropertyInfo property = ribbonButtonObject.GetType().GetProperty(propertyName);
                if (property != null)
                    property.SetValue(ribbonButtonObject, imageSource, null);
            }
            catch
            {
                // In caso di incompatibilità dell'overload delle API Revit, l'icona viene ignorata.
            }
        }

        /// <summary>
        /// Returns a WPF image object or null. The bitmap, graphics and stream are disposed on
        /// exit, but the PNG bytes are copied out first, so the returned image does not depend on
        /// them.
        /// </summary>
        private object CreateRibbonIcon(string kind, int size)
        {
            using (Bitmap bmp = new Bitmap(size, size))
            using (Graphics g = Graphics.FromImage(bmp))
            using (MemoryStream ms = new MemoryStream())
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                // All shapes use 32-unit coordinates multiplied by s. For size 16, s is 0.5, so
                // the assign rectangle (6, 6, 18, 20) becomes (3, 3, 9, 10) pixels and the 2.2 pen
                // width becomes 1.1.
                float s = size / 32f;

                using (Pen mainLine = new Pen(Color.FromArgb(35, 35, 35), 2.2f * s))
                using (Pen thinLine = new Pen(Color.FromArgb(92, 92, 92), 1.5f * s))
                using (Pen accentLine = new Pen(Color.FromArgb(115, 115, 115), 2.2f * s))
                using (SolidBrush dot = new SolidBrush(Color.FromArgb(115, 115, 115)))
                {
                    mainLine.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    mainLine.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    thinLine.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    thinLine.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    accentLine.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    accentLine.EndCap = System.Drawing.Drawing2D.LineCap.Round;

                    // Kinds are compared exactly. Any other string, including review, falls
                    // through to the final else drawing.
                    if (kind == "assign")
                    {
                        g.DrawRectangle(mainLine, 6f * s, 6f * s, 18f * s, 20f * s);
                        g.DrawLine(thinLine, 10f * s, 12f * s, 20f * s, 12f * s);
                        g.DrawLine(thinLine, 10f * s, 17f * s, 20f * s, 17f * s);
                        g.DrawLine(accentLine, 21f * s, 8f * s, 27f * s, 14f * s);
                        g.DrawLine(accentLine, 27f * s, 14f * s, 17f * s, 24f * s);
                    }
                    else if (kind == "fill")
                    {
                        g.DrawRectangle(mainLine, 6f * s, 8f * s, 20f * s, 16f * s);
                        g.DrawLine(thinLine, 10f * s, 14f * s, 22f * s, 14f * s);
                        g.DrawLine(thinLine, 10f * s, 19f * s, 18f * s, 19f * s);
                        g.FillEllipse(dot, 21f * s, 17f * s, 6f * s, 6f * s);
                    }
                    else if (kind == "sheet")
                    {
                        g.DrawRectangle(mainLine, 5f * s, 5f * s, 22f * s, 22f * s);
                        g.DrawRectangle(accentLine, 9f * s, 9f * s, 10f * s, 8f * s);
                        g.DrawLine(thinLine, 9f * s, 21f * s, 23f * s, 21f * s);
                        g.DrawLine(thinLine, 23f * s, 21f * s, 23f * s, 25f * s);
                    }
                    else if (kind == "standards")
                    {
                        g.DrawRectangle(mainLine, 6f * s, 7f * s, 18f * s, 18f * s);
                        g.DrawLine(thinLine, 10f * s, 12f * s, 20f * s, 12f * s);
                        g.DrawLine(thinLine, 10f * s, 17f * s, 20f * s, 17f * s);
                        g.DrawLine(accentLine, 22f * s, 10f * s, 28f * s, 16f * s);
                        g.DrawLine(accentLine, 28f * s, 16f * s, 22f * s, 22f * s);
                    }
                    else
                    {
                        g.DrawRectangle(mainLine, 6f * s, 6f * s, 20f * s, 20f * s);
                        g.DrawLine(thinLine, 10f * s, 13f * s, 19f * s, 13f * s);
                        g.DrawLine(thinLine, 10f * s, 18f * s, 19f * s, 18f * s);
                        g.DrawLine(accentLine, 20f * s, 12f * s, 24f * s, 16f * s);
                        g.DrawLine(accentLine, 24f * s, 16f * s, 18f * s, 23f * s);
                    }
                }

                // PNG keeps the alpha channel, so the transparent background survives into the WPF
                // image.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                byte[] pngBytes = ms.ToArray();

                // Non usiamo System.Windows.Media.Imaging come riferimento diretto nel .cs.
                // Se il tipo è disponibile tramite WPF/Revit, viene creata una BitmapImage;
                // altrimenti il pulsante resta senza icona.
                return CreateBitmapImageFromBytes(pngBytes);
            }
        }

        private object CreateBitmapImageFromBytes(byte[] bytes)
        {
            try
            {
                // Type.GetType returns null rather than throwing when the type or assembly cannot
                // be resolved, which leads to the null return below.
                Type bitmapImageType = Type.GetType("System.Windows.Media.Imaging.BitmapImage, PresentationCore");
                Type cacheOptionType = Type.GetType("System.Windows.Media.Imaging.BitmapCacheOption, PresentationCore");
                if (bitmapImageType == null || cacheOptionType == null)
                    return null;

                object image = Activator.CreateInstance(bitmapImageType);
                object cacheOption = Enum.Parse(cacheOptionType, "OnLoad");
                MemoryStream ms = new MemoryStream(bytes);

                // CacheOption and StreamSource must be set between BeginInit and EndInit. OnLoad
                // makes EndInit read the whole stream, so the image no longer needs the
                // MemoryStream afterwards.
                bitmapImageType.GetMethod("BeginInit").Invoke(image, null);
                bitmapImageType.GetProperty("CacheOption").SetValue(image, cacheOption, null);
                bitmapImageType.GetProperty("StreamSource").SetValue(image, ms, null);
                bitmapImageType.GetMethod("EndInit").Invoke(image, null);

                // Freeze makes the image immutable and usable from any thread. It is looked up by
                // reflection and skipped if absent.
                MethodInfo freeze = bitmapImageType.GetMethod("Freeze");
                if (freeze != null)
                    freeze.Invoke(image, null);

                return image;
            }
            catch
            {
                // Any reflection or decoding error yields null, which TrySetRibbonIcon treats as
                // no icon.
                return null;
            }
        }
    }

    /// <summary>
    /// Subclasses only supply TabIndex. With no open document, Execute returns Failed with a
    /// message Revit shows to the user. Otherwise it opens MainForm modally on that tab.
    /// </summary>
    public abstract class BimComposerCommandBase : IExternalCommand
    {
        protected abstract int TabIndex { get; }

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;

            if (uidoc == null || uidoc.Document == null)
            {
                message = "Apri un progetto Revit prima di avviare VALVINO BIM Composer.";
                return Result.Failed;
            }

            using (MainForm form = new MainForm(uidoc.Document))
            {
                form.SelectComposerTab(TabIndex);
                form.ShowDialog();
            }

            return Result.Succeeded;
        }
    }

    /// <summary>
    /// The Transaction attribute sits on this concrete class, since the base class declares none.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class BimComposerCommand : BimComposerCommandBase
    {
        /// <summary>
        /// Tab 0 is the same index that OpenAssignParametersCommand passes.
        /// </summary>
        protected override int TabIndex
        {
            get { return 0; }
        }
    }
}
