// Stand-in for Revit's API (not Revit's code): views, sheets, viewports and the PDF export.
// A viewport's box comes from its view's crop box divided by the view's scale, in feet on the
// sheet; the PDF export writes one small PDF a sheet that lists it as text (no drawing).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD,
        Schedule, DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport,
        LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, Internal
    }

    public partial class View : Element
    {
        public ViewType ViewType => (ViewType)Enum.Parse(typeof(ViewType), Get("viewType", "Undefined"));
        public bool IsTemplate => Get("template", "0") == "1";

        public int Scale
        {
            get => int.Parse(Get("scale", "100"), CultureInfo.InvariantCulture);
            set
            {
                Document.CheckModifiable();
                if (value < 1 || value > 24000) throw new ArgumentOutOfRangeException(nameof(value));
                SetScale(value);
            }
        }

        /// <summary>A view with no crop box other than a schedule keeps its extent in the model, so
        /// its width and height on paper follow the scale.</summary>
        private void SetScale(int value)
        {
            if (CropBox == null && ViewType != ViewType.Schedule && Data.ContainsKey("width"))
            {
                double factor = (double)Scale / value;
                SetData("width", GetDouble("width") * factor);
                SetData("height", GetDouble("height") * factor);
            }
            SetData("scale", value);
        }

        public BoundingBoxXYZ CropBox
        {
            get => Data.ContainsKey("cropMin") ? new BoundingBoxXYZ { Min = ModelFile.ParseXyz(Get("cropMin")), Max = ModelFile.ParseXyz(Get("cropMax")) } : null;
            set
            {
                Document.CheckModifiable();
                Data["cropMin"] = ModelFile.FormatXyz(value.Min);
                Data["cropMax"] = ModelFile.FormatXyz(value.Max);
            }
        }

        /// <summary>The view's extent on paper, in feet, centred on zero: the crop box divided by
        /// the scale; with no crop box, the width and height in the model file (a schedule's or a 3D
        /// view's), or half a foot.</summary>
        public BoundingBoxUV Outline
        {
            get
            {
                BoundingBoxXYZ crop = CropBox;
                double w = crop == null ? GetDouble("width", "0.5") : Math.Abs(crop.Max.X - crop.Min.X) / Scale;
                double h = crop == null ? GetDouble("height", "0.5") : Math.Abs(crop.Max.Y - crop.Min.Y) / Scale;
                return new BoundingBoxUV(-w / 2, -h / 2, w / 2, h / 2);
            }
        }

        internal override void ParameterChanged(Parameter parameter)
        {
            if (parameter.Definition is InternalDefinition d && d.BuiltInParameter == BuiltInParameter.VIEW_SCALE)
                SetScale(parameter.AsInteger());
        }

        /// <summary>Whether an element is seen in the view: inside the crop box in plan.</summary>
        internal bool Shows(Element e)
        {
            BoundingBoxXYZ crop = CropBox;
            if (crop == null || Get("cropActive", "1") != "1") return true;
            return e.Box.Min.X <= crop.Max.X && e.Box.Max.X >= crop.Min.X && e.Box.Min.Y <= crop.Max.Y && e.Box.Max.Y >= crop.Min.Y;
        }
    }

    public partial class ViewPlan : View { }
    public partial class ViewSection : View { }
    public partial class ViewDrafting : View { }
    public partial class View3D : View { }
    public partial class ViewSchedule : View { }

    public partial class ViewSheet : View
    {
        public bool IsPlaceholder => Get("placeholder", "0") == "1";

        public string SheetNumber
        {
            get => get_Parameter(BuiltInParameter.SHEET_NUMBER)?.AsString() ?? "";
            set
            {
                if (Document.Elements.Values.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new ArgumentException("Sheet number is already in use: " + value);
                get_Parameter(BuiltInParameter.SHEET_NUMBER).Set(value);
            }
        }

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.SHEET_NAME)?.AsString() ?? base.Name;
            set { get_Parameter(BuiltInParameter.SHEET_NAME).Set(value); }
        }

        /// <summary>Creates a sheet with the next free number and places one instance of the
        /// title-block type on it, at the origin, with the type's instance parameters, and the
        /// title block's revision schedule where the type has one.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheet = new ViewSheet { CategoryId = BuiltInCategory.OST_Sheets };
            sheet.SetData("viewType", ViewType.DrawingSheet);
            sheet.SetData("scale", 1);
            document.Add(sheet);
            int n = 1;
            var used = new HashSet<string>(document.Elements.Values.OfType<ViewSheet>().Select(s => s.get_Parameter(BuiltInParameter.SHEET_NUMBER)?.AsString()));
            while (used.Contains("A" + n.ToString("000", CultureInfo.InvariantCulture))) n++;
            sheet.AddParameter("Numero foglio", BuiltInParameter.SHEET_NUMBER, "TEXT", "A" + n.ToString("000", CultureInfo.InvariantCulture), false);
            sheet.AddParameter("Nome foglio", BuiltInParameter.SHEET_NAME, "TEXT", "Senza nome", false);
            sheet.SetNameRaw("Senza nome");
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                FamilySymbol symbol = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (symbol == null) throw new ArgumentException("titleBlockTypeId is not a title block type.");
                var tb = new FamilyInstance { CategoryId = BuiltInCategory.OST_TitleBlocks, TypeId = symbol.Id, OwnerView = sheet.Id };
                tb.SetNameRaw(symbol.Name);
                document.Add(tb);
                foreach (Parameter p in symbol.InstanceParameterTemplates)
                    tb.AddParameter(p.Definition.Name, ((InternalDefinition)p.Definition).BuiltInParameter, p.Definition.Spec, p.RawValue, p.IsReadOnly);
                double w = symbol.GetDouble("width"), h = symbol.GetDouble("height");
                tb.Box = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(w, h, 0) };
                if (symbol.Get("revisionSchedule") == "1")
                {
                    var revisions = new ScheduleSheetInstance { CategoryId = BuiltInCategory.OST_ScheduleGraphics, OwnerView = sheet.Id };
                    revisions.SetData("revisionSchedule", "1");
                    document.Add(revisions);
                }
            }
            return sheet;
        }

        internal ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.Elements.Values.OfType<Viewport>().Where(v => v.OwnerView == Id).Select(v => v.ViewId));
    }

    public partial class FamilySymbol
    {
        /// <summary>Parameters written on the type in the model file with instance="1": each
        /// placed instance gets its own copy.</summary>
        internal List<Parameter> InstanceParameterTemplates = new List<Parameter>();
    }

    public partial class Viewport : Element
    {
        public ElementId ViewId => new ElementId(long.Parse(Get("viewId", "-1"), CultureInfo.InvariantCulture));

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            View view = document.GetElement(viewId) as View;
            return document.GetElement(viewSheetId) is ViewSheet && view != null && !(view is ViewSheet) && !(view is ViewSchedule)
                && !view.IsTemplate && !document.Elements.Values.OfType<Viewport>().Any(v => v.ViewId == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new ArgumentException("The view cannot be added to the sheet.");
            var vp = new Viewport { CategoryId = BuiltInCategory.OST_Viewports, OwnerView = viewSheetId };
            vp.SetData("viewId", viewId);
            document.Add(vp);
            vp.SetBoxCenter(point);
            return vp;
        }

        View View => Document.GetElement(ViewId) as View;

        internal XYZ GetBoxCenter() => ModelFile.ParseXyz(Get("center", "0,0,0"));

        public void SetBoxCenter(XYZ newCenterPoint)
        {
            Document.CheckModifiable();
            Data["center"] = ModelFile.FormatXyz(newCenterPoint);
        }

        public Outline GetBoxOutline()
        {
            BoundingBoxUV o = View.Outline;
            XYZ c = GetBoxCenter();
            return new Outline(new XYZ(c.X + o.Min.U, c.Y + o.Min.V, 0), new XYZ(c.X + o.Max.U, c.Y + o.Max.V, 0));
        }
    }

    public partial class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId => new ElementId(long.Parse(Get("viewId", "-1"), CultureInfo.InvariantCulture));
        /// <summary>The revision schedule of a title block: placed with it, and not deleted on its own.</summary>
        public bool IsTitleblockRevisionSchedule => Get("revisionSchedule", "0") == "1";

        /// <summary>The insertion point: the schedule's top-left corner on the sheet. Its box
        /// runs from there by the schedule's width and height on paper.</summary>
        public XYZ Point
        {
            get => ModelFile.ParseXyz(Get("center", "0,0,0"));
            set
            {
                Document.CheckModifiable();
                Data["center"] = ModelFile.FormatXyz(value);
                View schedule = (View)Document.GetElement(ScheduleId);
                double w = schedule.GetDouble("width"), h = schedule.GetDouble("height");
                Box = new BoundingBoxXYZ { Min = new XYZ(value.X, value.Y - h, 0), Max = new XYZ(value.X + w, value.Y, 0) };
            }
        }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(scheduleId) is ViewSchedule))
                throw new ArgumentException("A schedule is placed on a sheet.");
            var s = new ScheduleSheetInstance { CategoryId = BuiltInCategory.OST_ScheduleGraphics, OwnerView = viewSheetId };
            s.SetData("viewId", scheduleId);
            document.Add(s);
            s.Point = origin;
            return s;
        }
    }

    public partial class PDFExportOptions
    {
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
    }

    public partial class Document
    {
        /// <summary>Writes one PDF a sheet into the folder, named by FileName (with the sheet
        /// number when more than one sheet is exported separately), or all in one with Combine.
        /// Each page lists the sheet's number, name and placed views as text.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            Directory.CreateDirectory(folder);
            List<ViewSheet> sheets = viewIds.Select(GetElement).OfType<ViewSheet>().ToList();
            if (sheets.Count == 0) return false;
            string baseName = string.IsNullOrWhiteSpace(options.FileName) ? Title : options.FileName;
            if (options.Combine)
                PdfWriter.Write(Path.Combine(folder, baseName + ".pdf"), sheets.Select(PageText).ToList());
            else
                foreach (ViewSheet s in sheets)
                    PdfWriter.Write(Path.Combine(folder, (sheets.Count == 1 ? baseName : baseName + "-" + s.SheetNumber) + ".pdf"), new List<List<string>> { PageText(s) });
            return true;
        }

        List<string> PageText(ViewSheet sheet)
        {
            var lines = new List<string> { "Tavola " + sheet.SheetNumber + " - " + sheet.Name };
            foreach (ElementId id in sheet.GetAllPlacedViews())
                lines.Add("Vista: " + GetElement(id).Name + " 1:" + ((View)GetElement(id)).Scale);
            return lines;
        }
    }

    /// <summary>The plainest valid PDF: one A-size page a sheet, text lines in Helvetica.</summary>
    static class PdfWriter
    {
        internal static void Write(string path, List<List<string>> pages)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<string>();
            foreach (List<string> lines in pages)
            {
                var content = new StringBuilder("BT /F1 12 Tf 50 800 Td 16 TL\n");
                foreach (string l in lines)
                    content.Append('(').Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '\n");
                content.Append("ET");
                objects.Add("<< /Length " + Encoding.GetEncoding(1252).GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objects.Count + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            Encoding enc = Encoding.GetEncoding(1252);
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(enc.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = enc.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("0000000000")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, enc.GetBytes(pdf.ToString()));
        }
    }
}
