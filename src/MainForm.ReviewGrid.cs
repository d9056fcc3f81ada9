/*
 * Supports the review grid and the automatic-dimension tab of the main form. Parameter values are
 * read from an element or, failing that, from its type, and each element gets an IFC class from
 * its export parameters or from its category name. previewData decides which parameters each
 * element requires. Grid edits are checked, written to the Revit document in a transaction, and
 * summed up in a status in the last column, whose cells can also be saved to an .xlsx file. The
 * grid layout is fixed: an ID column, an IFC class column, parameter columns headed by parameter
 * names, then the status column.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;
using ComboBox = System.Windows.Forms.ComboBox;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the instance parameter whenever it exists, even with no value. Only when the
        /// instance lacks the name is the type element searched, and the Id comparison keeps the
        /// element from being searched as its own type.
        /// </summary>
        private Parameter LookupAnyParameterForReview(Element element, string parameterName)
        {
            Parameter p = element.LookupParameter(parameterName);
            if (p != null)
            {
                return p;
            }

            Element type = _doc.GetElement(element.GetTypeId());
            if (type != null && type.Id != element.Id)
            {
                return type.LookupParameter(parameterName);
            }

            return null;
        }

        /// <summary>
        /// Text parameters return their raw string, even when it is blank. Other kinds prefer
        /// AsValueString, which is formatted in document units. After that come the raw integer,
        /// the raw double in internal units under the current culture, and the numeric id of an
        /// ElementId. A null parameter or one with no value gives "".
        /// </summary>
        private string GetReviewParameterDisplayValue(Parameter parameter)
        {
            if (parameter == null || !parameter.HasValue)
            {
                return "";
            }

            if (parameter.StorageType == StorageType.String)
            {
                return parameter.AsString() ?? "";
            }

            string valueString = parameter.AsValueString();
            if (!string.IsNullOrWhiteSpace(valueString))
            {
                return valueString;
            }

            if (parameter.StorageType == StorageType.Integer)
            {
                return parameter.AsInteger().ToString();
            }

            if (parameter.StorageType == StorageType.Double)
            {
                return parameter.AsDouble().ToString(System.Globalization.CultureInfo.CurrentCulture);
            }

            if (parameter.StorageType == StorageType.ElementId)
            {
                return GetElementIdValue(parameter.AsElementId()).ToString();
            }

            return "";
        }

        /// <summary>
        /// Every name is tried in order on the instance before any name is tried on the type. For
        /// example, with names A and B, an instance value "x" under B beats a type value "y" under
        /// A. Unlike LookupAnyParameterForReview, a blank instance value falls through to the type.
        /// Blank names are skipped, and the result is trimmed.
        /// </summary>
        private string GetParameterValueByPossibleNames(Element element, params string[] names)
        {
            if (element == null || names == null)
            {
                return "";
            }

            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                Parameter p = element.LookupParameter(name);
                string value = GetReviewParameterDisplayValue(p);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            Element type = _doc.GetElement(element.GetTypeId());
            if (type != null && type.Id != element.Id)
            {
                foreach (string name in names)
                {
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    Parameter p = type.LookupParameter(name);
                    string value = GetReviewParameterDisplayValue(p);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Keeps only the text before the first '.', then before the first ':'. For example, "
        /// IfcWall.SOLIDWALL " gives "IfcWall", "IfcDoor:DOOR" gives "IfcDoor", and "IfcA:x.y"
        /// first becomes "IfcA:x" and then "IfcA".
        /// </summary>
        private string NormalizeIfcClassName(string ifcClass)
        {
            if (string.IsNullOrWhiteSpace(ifcClass))
            {
                return "";
            }

            string value = ifcClass.Trim();

            int dotIndex = value.IndexOf('.');
            if (dotIndex >= 0)
            {
                value = value.Substring(0, dotIndex);
            }

            int colonIndex = value.IndexOf(':');
            if (colonIndex >= 0)
            {
                value = value.Substring(0, colonIndex);
            }

            return value.Trim();
        }

        /// <summary>
        /// Matches the category name after Normalize against lowercase keys, in Italian and
        /// English, with no spaces. The first test that matches wins, and a category that matches
        /// none gives "".
        /// </summary>
        private string InferIfcClassFromCategory(Element element)
        {
            if (element == null || element.Category == null)
            {
                return "";
            }

            string category = Normalize(element.Category.Name);

            // The curtain wall test has to come before the wall test, because "curtainwall" also
            // contains "wall" and would otherwise give IfcWall.
            if (category.Contains("facciatecontinue") || category.Contains("curtainwall")) return "IfcCurtainWall";
            if (category.Contains("muri") || category.Contains("wall")) return "IfcWall";
            if (category.Contains("pavimenti") || category.Contains("floors")) return "IfcSlab";
            if (category.Contains("tetti") || category.Contains("roof")) return "IfcRoof";
            if (category.Contains("porte") || category.Contains("door")) return "IfcDoor";
            if (category.Contains("finestre") || category.Contains("window")) return "IfcWindow";
            if (category.Contains("telaiostrutturale") || category.Contains("structuralframing")) return "IfcBeam";
            if (category.Contains("pilastri") || category.Contains("colonne") || category.Contains("columns")) return "IfcColumn";
            if (category.Contains("fondazioni") || category.Contains("foundation")) return "IfcFooting";
            if (category.Contains("ringhiere") || category.Contains("railing")) return "IfcRailing";
            if (category.Contains("scale") || category.Contains("stairs")) return "IfcStair";
            if (category.Contains("rampe") || category.Contains("ramp")) return "IfcRamp";
            if (category.Contains("modelligenerici") || category.Contains("genericmodel")) return "IfcBuildingElementProxy";

            return "";
        }


        /// <summary>
        /// Falls back to the category only for display. IsReviewParameterRequiredForElement uses
        /// just the explicit class.
        /// </summary>
        private string GetElementIfcClassForReview(Element element)
        {
            string explicitIfcClass = GetExplicitElementIfcClassForReview(element);
            if (!string.IsNullOrWhiteSpace(explicitIfcClass))
            {
                return explicitIfcClass;
            }

            return InferIfcClassFromCategory(element);
        }

        private string GetExplicitElementIfcClassForReview(Element element)
        {
            if (element == null)
            {
                return "";
            }

            // The export class names are searched on the instance and its type first; only when
            // none is set is a value found under a predefined type name normalized as if it were a
            // class name.
            string value = GetParameterValueByPossibleNames(
                element,
                "Esporta in formato IFC con nome",
                "Export to IFC As",
                "Export to IFC as",
                "IfcExportAs",
                "IFC Export As");
            if (string.IsNullOrWhiteSpace(value))
                value = GetParameterValueByPossibleNames(
                    element,
                    "Tipo predefinito IFC",
                    "IFC Predefined Type",
                    "IfcExportType");

            // A predefined-type value such as "IfcSlab.FLOOR" is cut to "IfcSlab" here.
            return NormalizeIfcClassName(value);
        }

        /// <summary>
        /// IDS mode needs both an IDS path and at least one preview row that names an IFC entity.
        /// With a path but no such row, the grid works by category.
        /// </summary>
        private bool IsIdsReviewMode()
        {
            if (string.IsNullOrWhiteSpace(assignedParameterIdsPath))
            {
                return false;
            }

            return previewData.Any(r =>
                r != null &&
                !string.IsNullOrWhiteSpace(r.IfcEntity));
        }


        /// <summary>
        /// Scans previewData for rows whose parameter name matches parameterName after Normalize on
        /// both sides. A matching row that names an IFC entity is judged by the element's explicit
        /// IFC class. Any other matching row is judged by category, first by category Id and then
        /// by CSV category text. The first row that decides the case returns.
        /// </summary>
        private bool IsReviewParameterRequiredForElement(
            Element element,
            string parameterName)
        {
            if (element == null || element.Category == null || string.IsNullOrWhiteSpace(parameterName))
            {
                return false;
            }

            string elementCategory = Normalize(element.Category.Name);

            foreach (RowData row in previewData)
            {
                // The row's parameter name is NomeParametro, or else the name of its definition,
                // or "" for a null row. Rows whose name comes out blank never match.
                string rowParameterName = row == null
                    ? ""
                    : !string.IsNullOrWhiteSpace(row.NomeParametro)
                        ? row.NomeParametro
                        : row.Definizione != null
                            ? row.Definizione.Name
                            : "";

                if (row == null ||
                    string.IsNullOrWhiteSpace(rowParameterName) ||
                    Normalize(rowParameterName) != Normalize(parameterName))
                {
                    continue;
                }

                string csvCategory = Normalize(row.CategoriaCsv);
                string rowIfcEntity = Normalize(row.IfcEntity);

                if (!string.IsNullOrWhiteSpace(rowIfcEntity))
                {
                    string elementIfcClass = Normalize(
                        GetExplicitElementIfcClassForReview(element));

                    // An element with no explicit IFC class returns false at once, and the later
                    // rows are not checked.
                    if (string.IsNullOrWhiteSpace(elementIfcClass))
                    {
                        return false;
                    }

                    // Containment counts in either direction. For example, an element class
                    // "IfcWallStandardCase" meets a row entity "IfcWall", so the parameter is
                    // required.
                    if (elementIfcClass == rowIfcEntity ||
                        elementIfcClass.Contains(rowIfcEntity) ||
                        rowIfcEntity.Contains(elementIfcClass))
                    {
                        return true;
                    }

                    continue;
                }

                if (row.Categoria != null && row.Categoria.Id == element.Category.Id)
                {
                    return true;
                }

                // A CSV category matches when either normalized name contains the other. For
                // example, "muri" matches the element category "muri di base".
                if (!string.IsNullOrWhiteSpace(csvCategory))
                {
                    if (elementCategory.Contains(csvCategory) || csvCategory.Contains(elementCategory))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private string CleanReviewCellValue(string value)
        {
            // Removes a leading status marker (✓, ✎ or ✕ and a space), so only the typed value is
            // compared or written; the letters of the value itself are kept. The placeholder texts
            // for an empty, missing or unassigned value count as no value, so a cell that shows
            // them is treated as incomplete and writes an empty string to a text parameter.
            return ReviewCellText.Clean(value);
        }


        /// <summary>
        /// Gives null for the ID column, for columns before ReviewFirstParameterColumn and for the
        /// last (status) column. The column header text is the parameter name. The ID cell must
        /// parse as a long element id, and an element that no longer exists in the document also
        /// gives null.
        /// </summary>
        private Parameter GetReviewCellParameter(int rowIndex, int columnIndex)
        {
            if (rowIndex < 0 || columnIndex < ReviewFirstParameterColumn || columnIndex >= gridReview.Columns.Count - 1)
            {
                return null;
            }

            string idString = gridReview.Rows[rowIndex].Cells[ReviewIdColumn].Value?.ToString();
            string paramName = gridReview.Columns[columnIndex].HeaderText;

            long idValue;
            if (!long.TryParse(idString, out idValue))
            {
                return null;
            }

            Element element = _doc.GetElement(CreateElementId(idValue));
            if (element == null)
            {
                return null;
            }

            return LookupAnyParameterForReview(element, paramName);
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture. Under a culture whose
        /// decimal separator is a comma, "2,5" parses on the first try. "2.5" fails there, because
        /// NumberStyles.Float allows no group separators, and then parses as 2.5 on the invariant
        /// try.
        /// </summary>
        private bool TryParseReviewNumber(string value, out double number)
        {
            return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out number) ||
                   double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// A row is INCOMPLETO when its IFC class cell is blank or when any required cell is blank
        /// after cleaning. A cell counts as required only when its Tag holds the bool true, so
        /// cells with no Tag never count. The loop stops at the first blank required cell, because
        /// one is enough to decide the row.
        /// </summary>
        private void UpdateReviewRowStatus(DataGridViewRow row)
        {
            bool hasIncompleteRequiredCell = false;

            if (string.IsNullOrWhiteSpace(row.Cells[ReviewIfcClassColumn].Value?.ToString() ?? ""))
            {
                hasIncompleteRequiredCell = true;
            }

            // The upper bound leaves out the last column, which holds the status written below.
            for (int c = ReviewFirstParameterColumn; c < gridReview.Columns.Count - 1; c++)
            {
                if (!(row.Cells[c].Tag is bool) || !(bool)row.Cells[c].Tag)
                {
                    continue;
                }

                string value = row.Cells[c].Value?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(CleanReviewCellValue(value)))
                {
                    hasIncompleteRequiredCell = true;
                    break;
                }
            }

            row.Cells[gridReview.Columns.Count - 1].Value =
                hasIncompleteRequiredCell ? "INCOMPLETO" : "COMPLETO";

            row.Cells[gridReview.Columns.Count - 1].Style.BackColor =
                hasIncompleteRequiredCell ? Color.LightSalmon : Color.LightGreen;

            row.Cells[gridReview.Columns.Count - 1].Style.ForeColor = Color.Black;
        }

        /// <summary>
        /// Checks only writable numeric parameters. Text and read-only parameters, and a blank
        /// entry, pass unchecked. Setting Cancel keeps the cell in edit mode until the user types a
        /// number.
        /// </summary>
        private void GridReview_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            Parameter param = GetReviewCellParameter(e.RowIndex, e.ColumnIndex);
            if (param == null || param.IsReadOnly || param.StorageType == StorageType.String)
            {
                return;
            }

            string value = CleanReviewCellValue(e.FormattedValue?.ToString() ?? "");
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            double number;
            if (!TryParseReviewNumber(value, out number))
            {
                e.Cancel = true;
                MessageBox.Show("Questo parametro e numerico: inserisci solo numeri.");
            }
        }

        /// <summary>
        /// Acts only on a right click in the column whose header is "ID". The cell is selected and
        /// made current first, so the user can see which id the menu will copy.
        /// </summary>
        private void GridReview_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right ||
                e.RowIndex < 0 ||
                e.ColumnIndex < 0 ||
                gridReview == null ||
                e.ColumnIndex >= gridReview.Columns.Count ||
                gridReview.Columns[e.ColumnIndex].HeaderText != "ID")
            {
                return;
            }

            gridReview.ClearSelection();
            gridReview.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected = true;
            gridReview.CurrentCell = gridReview.Rows[e.RowIndex].Cells[e.ColumnIndex];

            // The id is captured now, so the Copy item copies this value even if the grid changes
            // before the click. A blank id copies nothing.
            string id = gridReview.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";

            // A new menu is built on each right click, and its Closed handler disposes it.
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem copyItem = new ToolStripMenuItem("Copia");

            copyItem.Click += (s, args) =>
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    Clipboard.SetText(id);
                }
            };

            menu.Items.Add(copyItem);
            // The menu is disposed once it has closed and its click has run.
            menu.Closed += (s, args) => BeginInvoke((Action)menu.Dispose);
            menu.Show(gridReview, gridReview.PointToClient(Cursor.Position));
        }


        /// <summary>
        /// Runs for the IFC class column and the parameter columns, but never for the status
        /// column. The typed value is cleaned before it is parsed or written. Cells with no
        /// writable parameter are left as typed and are not recolored.
        /// </summary>
        private void GridReview_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < ReviewIfcClassColumn || e.ColumnIndex >= gridReview.Columns.Count - 1)
            {
                return;
            }

            string typedValue = gridReview.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
            typedValue = CleanReviewCellValue(typedValue);

            Parameter param = GetReviewCellParameter(e.RowIndex, e.ColumnIndex);
            if (param == null || param.IsReadOnly)
            {
                return;
            }

            double numericValue;
            // A non-number in a numeric parameter is put back as cleaned text and marked salmon,
            // and nothing is written to the model.
            if (!string.IsNullOrWhiteSpace(typedValue) &&
                param.StorageType != StorageType.String &&
                !TryParseReviewNumber(typedValue, out numericValue))
            {
                gridReview.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = typedValue;
                gridReview.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.BackColor = Color.LightSalmon;
                MessageBox.Show("Questo parametro e numerico: inserisci solo numeri.");
                return;
            }

            try
            {
                // All writes go through one transaction. If Set or the conversion throws, the
                // transaction is disposed without Commit, so Revit rolls the change back and the
                // catch shows the message.
                using (Transaction tx = new Transaction(_doc, "VALVINO Review Update Parameter"))
                {
                    tx.Start();

                    if (param.StorageType == StorageType.String)
                    {
                        param.Set(typedValue);
                    }
                    else if (param.StorageType == StorageType.Integer)
                    {
                        int intValue;

                        // Whole numbers are stored directly. Otherwise the decimal value is
                        // rounded with Math.Round's default to-even rule: "2,6" gives 3 and "2.5"
                        // gives 2. A value past the Int32 range makes Convert.ToInt32 throw. A
                        // blank entry leaves numeric parameters unchanged in the model.
                        if (!string.IsNullOrWhiteSpace(typedValue) && int.TryParse(typedValue, out intValue))
                        {
                            param.Set(intValue);
                        }
                        else if (!string.IsNullOrWhiteSpace(typedValue))
                        {
                            double dNumericValue;
                            if (TryParseReviewNumber(typedValue, out dNumericValue))
                            {
                                param.Set(Convert.ToInt32(Math.Round(dNumericValue)));
                            }
                        }
                    }
                    else if (param.StorageType == StorageType.Double)
                    {
                        double value;

                        if (!string.IsNullOrWhiteSpace(typedValue))
                        {
                            // The value is typed in the document units, as the grid shows it, and
                            // stored in internal units.
                            if (TryParseReviewNumber(typedValue, out value))
                            {
                                param.Set(UnitUtils.ConvertToInternalUnits(value, param.GetUnitTypeId()));
                            }
                        }
                    }

                    tx.Commit();
                }

                // The cell is rewritten with the cleaned value, which drops any status marker. The
                // cell then turns green or salmon by whether the value is filled, and the row
                // status is worked out again from every required cell.
                gridReview.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = typedValue;
                gridReview.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.BackColor =
                    string.IsNullOrWhiteSpace(typedValue) ? Color.LightSalmon : Color.LightGreen;
                gridReview.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly = false;

                UpdateReviewRowStatus(gridReview.Rows[e.RowIndex]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        /// <summary>
        /// Reloads the requirements from the CSV when its file exists, and otherwise from the IDS
        /// file; only one source is used. It then checks each family whose text is in
        /// savedReviewFamilies and unchecks every other one. With no saved families the existing
        /// checks stay as they are.
        /// </summary>
        private void ApplySavedReviewFamilies()
        {
            if (!string.IsNullOrWhiteSpace(assignedParameterCsvPath) && File.Exists(assignedParameterCsvPath))
            {
                LoadReviewParameterRequirementsFromCsv(assignedParameterCsvPath);
            }
            else if (!string.IsNullOrWhiteSpace(assignedParameterIdsPath) && File.Exists(assignedParameterIdsPath))
            {
                LoadReviewParameterRequirementsFromIds(assignedParameterIdsPath);
            }

            if (clbReviewFamilies == null || savedReviewFamilies.Count == 0)
            {
                return;
            }

            for (int i = 0; i < clbReviewFamilies.Items.Count; i++)
            {
                string item = clbReviewFamilies.Items[i].ToString();
                clbReviewFamilies.SetItemChecked(i, savedReviewFamilies.Contains(item));
            }
        }

        /// <summary>
        /// Row 1 holds the bold column headers, and grid row r goes to sheet row r + 2, because
        /// ClosedXML cells start at 1. Every value is written as text, so numbers and status words
        /// are stored as strings. Any error is shown in a message box, and the file is then not
        /// reported as saved.
        /// </summary>
        private void BtnExportExcel_Click(object sender, EventArgs e)
        {
            if (gridReview.Rows.Count == 0)
            {
                MessageBox.Show("Nessun dato da esportare");
                return;
            }

            using SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
            dialog.FileName = "VALVINO_Report.xlsx";

            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            try
            {
                using (ClosedXML.Excel.XLWorkbook wb = new ClosedXML.Excel.XLWorkbook())
                {
                    ClosedXML.Excel.IXLWorksheet ws =
                        wb.Worksheets.Add("VALVINO Review");

                    for (int c = 0; c < gridReview.Columns.Count; c++)
                    {
                        ws.Cell(1, c + 1).Value = gridReview.Columns[c].HeaderText;
                        ws.Cell(1, c + 1).Style.Font.Bold = true;
                    }

                    for (int r = 0; r < gridReview.Rows.Count; r++)
                    {
                        for (int c = 0; c < gridReview.Columns.Count; c++)
                        {
                            object val =
                                gridReview.Rows[r].Cells[c].Value;

                            ws.Cell(r + 2, c + 1).Value =
                                val != null ? val.ToString() : null;
                        }
                    }

                    ws.Columns().AdjustToContents();
                    wb.SaveAs(dialog.FileName);
                }

                MessageBox.Show("Report Excel esportato!");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        /// <summary>
        /// Places the controls of the dimension tab at fixed coordinates. Views and dimension types
        /// are loaded before any handler is attached, so their first SelectedIndex = 0 does not
        /// start a preview refresh.
        /// </summary>
        private void BuildAutoDimensionTab(TabPage tab)
        {
            Label lblTitle = new Label
            {
                Text = "",
                Left = 20,
                Top = 12,
                Width = 260,
                Height = 0,
                Font = new Font("Segoe UI Semibold", 14, FontStyle.Bold)
            };

            Label lblViews = new Label { Text = "Viste 2D da quotare", Left = 20, Top = 55, Width = 150 };
            clbDimensionViews = new CheckedListBox { Left = 170, Top = 50, Width = 360, Height = 95, CheckOnClick = true };
            EnableCheckedListRangeSelection(clbDimensionViews);

            Label lblType = new Label { Text = "Famiglia/tipo quota", Left = 560, Top = 55, Width = 150 };
            cmbDimensionTypes = new ComboBox { Left = 710, Top = 50, Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };

            Label lblStrategy = new Label { Text = "Tipo vista", Left = 560, Top = 95, Width = 150 };
            cmbDimensionStrategy = new ComboBox { Left = 710, Top = 90, Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbDimensionStrategy.Items.Add("Auto");
            cmbDimensionStrategy.Items.Add("Pianta");
            cmbDimensionStrategy.Items.Add("Sezione");
            cmbDimensionStrategy.Items.Add("Prospetto");
            cmbDimensionStrategy.SelectedIndex = 0;

            btnExecuteDimensions = new Button { Text = "ESEGUI", Left = 1050, Top = 48, Width = 130, Height = 28 };
            lblDimensionStatus = new Label { Text = "", Left = 20, Top = 152, Width = 1160, Height = 24 };

            pnlDimensionPreview = new Panel
            {
                Left = 20,
                Top = 185,
                Width = 1360,
                Height = 485,
                BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.Color.FromArgb(12, 15, 20)
            };
            EnableDoubleBuffer(pnlDimensionPreview);

            LoadDimensionViews();
            LoadDimensionTypes();
            clbDimensionViews.SelectedIndexChanged += (s, e) =>
            {
                RefreshDimensionPreview();
                pnlDimensionPreview.Invalidate();
            };
            // ItemCheck fires before the checked state changes. BeginInvoke delays the refresh
            // until CheckedItems holds the new state.
            clbDimensionViews.ItemCheck += (s, e) => BeginInvoke(new Action(() =>
            {
                RefreshDimensionPreview();
                pnlDimensionPreview.Invalidate();
            }));
            pnlDimensionPreview.Paint += PnlDimensionPreview_Paint;
            btnExecuteDimensions.Click += BtnExecuteDimensions_Click;
            cmbDimensionStrategy.SelectedIndexChanged += (s, e) =>
            {
                RefreshDimensionPreview();
                pnlDimensionPreview.Invalidate();
            };

            tab.Controls.Add(lblTitle);
            tab.Controls.Add(lblViews);
            tab.Controls.Add(clbDimensionViews);
            tab.Controls.Add(lblType);
            tab.Controls.Add(cmbDimensionTypes);
            tab.Controls.Add(lblStrategy);
            tab.Controls.Add(cmbDimensionStrategy);
            tab.Controls.Add(btnExecuteDimensions);
            tab.Controls.Add(lblDimensionStatus);
            tab.Controls.Add(pnlDimensionPreview);
        }

        /// <summary>
        /// Lists every non-template plan, section, elevation, detail and drafting view, sorted by
        /// the name of its view type and then by view name. Each item keeps the view's UniqueId, so
        /// it is looked up again in the document instead of holding the View object. The first item
        /// is selected when any exist.
        /// </summary>
        private void LoadDimensionViews()
        {
            clbDimensionViews.Items.Clear();

            foreach (View view in new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate &&
                            (v.ViewType == ViewType.FloorPlan ||
                             v.ViewType == ViewType.CeilingPlan ||
                             v.ViewType == ViewType.EngineeringPlan ||
                             v.ViewType == ViewType.AreaPlan ||
                             v.ViewType == ViewType.Section ||
                             v.ViewType == ViewType.Elevation ||
                             v.ViewType == ViewType.Detail ||
                             v.ViewType == ViewType.DraftingView))
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .ToList())
            {
                clbDimensionViews.Items.Add(new DimensionViewItem
                {
                    Name = view.Name,
                    UniqueId = view.UniqueId,
                    ViewType = view.ViewType
                });
            }

            if (clbDimensionViews.Items.Count > 0)
            {
                clbDimensionViews.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Fills the combo with every DimensionType sorted by name and selects the first one, so a
        /// type is chosen whenever the document has any.
        /// </summary>
        private void LoadDimensionTypes()
        {
            cmbDimensionTypes.Items.Clear();

            foreach (DimensionType type in new FilteredElementCollector(_doc)
                .OfClass(typeof(DimensionType))
                .Cast<DimensionType>()
                .OrderBy(x => x.Name))
            {
                cmbDimensionTypes.Items.Add(new DimensionTypeItem
                {
                    Name = type.Name,
                    Id = type.Id
                });
            }

            if (cmbDimensionTypes.Items.Count > 0)
            {
                cmbDimensionTypes.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The highlighted item wins over the checked ones, and the first checked item is used only
        /// when nothing is highlighted. A view deleted since loading gives null.
        /// </summary>
        private View GetSelectedDimensionView()
        {
            DimensionViewItem item = clbDimensionViews.SelectedItem as DimensionViewItem;
            if (item == null)
            {
                item = clbDimensionViews.CheckedItems.Cast<DimensionViewItem>().FirstOrDefault();
            }
            if (item == null)
            {
                return null;
            }

            return _doc.GetElement(item.UniqueId) as View;
        }

        /// <summary>
        /// Gives the checked views in list order and silently skips any that no longer resolve in
        /// the document.
        /// </summary>
        private List<View> GetCheckedDimensionViews()
        {
            List<View> views = new List<View>();
            foreach (DimensionViewItem item in clbDimensionViews.CheckedItems.Cast<DimensionViewItem>())
            {
                View view = _doc.GetElement(item.UniqueId) as View;
                if (view != null)
                {
                    views.Add(view);
                }
            }
            return views;
        }

        private DimensionType GetSelectedDimensionType()
        {
            DimensionTypeItem item = cmbDimensionTypes.SelectedItem as DimensionTypeItem;
            if (item == null)
            {
                return null;
            }

            // Gives null when nothing is selected or when the stored id no longer names a
            // DimensionType.
            return _doc.GetElement(item.Id) as DimensionType;
        }

        /// <summary>
        /// A view counts as done as soon as any dimension visible in it carries the marker.
        /// Unmarked dimensions do not count.
        /// </summary>
        private bool ViewAlreadyAutoDimensioned(View view)
        {
            return new FilteredElementCollector(_doc, view.Id)
                .OfClass(typeof(Dimension))
                .Cast<Dimension>()
                .Any(d => IsValvinoAutoDimension(d));
        }

        /// <summary>
        /// Reads the English "Comments" parameter first and then the Italian "Commenti". It matches
        /// AutoDimensionMarker without regard to case.
        /// </summary>
        private bool IsValvinoAutoDimension(Dimension dimension)
        {
            Parameter comment = dimension.LookupParameter("Comments") ?? dimension.LookupParameter("Commenti");
            return comment != null && string.Equals(comment.AsString(), AutoDimensionMarker, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Has to run inside an open transaction, because Parameter.Set changes the document. When
        /// the comment is missing, read-only or not text, nothing is written, and
        /// ViewAlreadyAutoDimensioned will not recognize the dimension.
        /// </summary>
        private void MarkAutoDimension(Dimension dimension)
        {
            if (dimension == null)
            {
                return;
            }

            Parameter comment = dimension.LookupParameter("Comments") ?? dimension.LookupParameter("Commenti");
            if (comment != null && !comment.IsReadOnly && comment.StorageType == StorageType.String)
            {
                comment.Set(AutoDimensionMarker);
            }
        }
    }
}
