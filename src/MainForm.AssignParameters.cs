/*
 * Loads a shared-parameter text file and a CSV of category/parameter requirements, matches each
 * CSV row to a Revit model category and a shared parameter definition, shows the result in a grid,
 * and binds the matched definitions in one transaction. The shared-file path must be stored first,
 * because the CSV step reads definitions through the application's shared-parameter file setting.
 * The CSV step splits lines with a delimiter detected per line, scores header names to pick the
 * columns, and resolves each category from keywords or from model category names. It then calls
 * the apply step directly. IDS XML files yield the same row type through the same name matching.
 * The reset step unbinds the listed definitions and clears the paths, grid, preview rows and
 * cached names that the other steps share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace VALVINO
{
    public partial class MainForm
    {
        /// <summary>
        /// Clips the control to a rounded rectangle made of four quarter arcs whose bounding
        /// squares are twice the radius; for example, radius 8 on a 100x40 control gives 16x16
        /// corner squares. Any exception is swallowed, so the control keeps its previous region.
        /// </summary>
        private void ApplyRoundedRegion(Control control, int radius)
        {
            try
            {
                int diameter = radius * 2;
                using System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                System.Drawing.Rectangle r = new System.Drawing.Rectangle(0, 0, control.Width, control.Height);
                // The arcs go clockwise from the top-left corner (start angles 180, 270, 0, 90),
                // and each new arc is joined to the previous one by a straight edge.
                path.AddArc(r.Left, r.Top, diameter, diameter, 180, 90);
                path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270, 90);
                path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90, 90);
                // Closing the figure adds the left edge back to the first arc.
                path.CloseFigure();
                control.Region = new System.Drawing.Region(path);
            }
            catch { }
        }

        /// <summary>
        /// Builds the tab's controls at fixed pixel positions; only the three visible buttons and
        /// the grid are added to the tab.
        /// </summary>
        private void BuildAssignParametersTab(TabPage tab)
        {
            Button btnShared = new Button
            {
                Text = "Carica file txt parametri condivisi",
                Left = 20,
                Top = 20,
                Width = 235
            };

            Button btnCsv = new Button
            {
                Text = "Carica csv e assegna parametri",
                Left = 300,
                Top = 20,
                Width = 245
            };

            btnResetAssignments = new Button
            {
                Text = "Elimina associazione",
                Left = 580,
                Top = 20,
                Width = 205
            };

            // This button is never shown, never added to the tab and has no Click handler;
            // BtnCsv_Click only toggles its Enabled flag and calls BtnApply_Click itself.
            btnApply = new Button
            {
                Visible = false,
                Enabled = false
            };

            btnShared.Click += BtnShared_Click;
            btnCsv.Click += BtnCsv_Click;
            btnResetAssignments.Click += BtnResetAssignments_Click;

            grid = new System.Windows.Forms.DataGridView
            {
                Left = 20,
                Top = 70,
                Width = 1200,
                Height = 600,
                AutoSizeColumnsMode =
                    System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,

                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false
            };

            // The column order must match the order of the four values that BtnCsv_Click passes to
            // grid.Rows.Add.
            grid.ColumnCount = 4;
            grid.Columns[0].Name = "Categoria CSV";
            grid.Columns[1].Name = "Parametro CSV";
            grid.Columns[2].Name = "Match Revit";
            grid.Columns[3].Name = "Stato";

            tab.Controls.Add(btnShared);
            tab.Controls.Add(btnCsv);
            tab.Controls.Add(btnResetAssignments);
            tab.Controls.Add(grid);
        }

        /// <summary>
        /// Builds the comparison key used for every name match in this file: lowercases and removes
        /// spaces, underscores and hyphens, so "PT_Cod-Elemento" becomes "ptcodelemento". Null
        /// becomes "".
        /// </summary>
        private string Normalize(string input)
        {
            if (input == null) return "";

            return input
                .ToLower()
                .Replace(" ", "")
                .Replace("_", "")
                .Replace("-", "")
                .Trim();
        }

        /// <summary>
        /// Rileva header e righe del CSV con separatore punto e virgola, virgola o tabulazione.
        /// Supporta anche testo tra virgolette, utile quando un nome contiene separatori interni.
        /// </summary>
        private string[] SplitFlexibleCsvLine(string line)
        {
            // A null line gives an empty array, while an empty line gives one empty field.
            if (line == null) return new string[0];

            // The delimiter is chosen again for every line: a semicolon wins if one is present
            // anywhere, even inside quotes; otherwise a comma is used unless tabs outnumber
            // commas. For example, "a\tb,c\td" has 2 tabs and 1 comma, so tab is used. A line with
            // none of these becomes a single field.
            char delimiter = ';';
            if (line.Count(c => c == ';') == 0)
            {
                int commaCount = line.Count(c => c == ',');
                delimiter = line.Count(c => c == '\t') <= commaCount ? ',' : '\t';
            }

            List<string> values = new List<string>();
            bool inQuotes = false;
            StringBuilder current = new StringBuilder();

            foreach (char ch in line)
            {
                // Quote characters are dropped and only toggle quoted mode, so delimiters inside
                // quotes stay in the field. Two adjacent quotes toggle twice and add nothing.
                if (ch == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (ch == delimiter && !inQuotes)
                {
                    values.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            // The last field is always added, so a trailing delimiter produces a final empty
            // field.
            values.Add(current.ToString().Trim());
            return values.ToArray();
        }

        private void DetectModelDataCsvColumns(string[] header, out int categoryIndex, out int parameterIndex)
        {
            // If no header matches, the defaults are category in column 0 and parameter in column
            // 1.
            categoryIndex = 0;
            parameterIndex = 1;

            if (header == null || header.Length == 0) return;

            // Scores start at -1, and a column only replaces the best one with a strictly higher
            // score. Non-matching columns (-1) therefore never move an index, and on a tie the
            // earlier column is kept.
            int bestCategoryScore = -1;
            int bestParameterScore = -1;

            for (int i = 0; i < header.Length; i++)
            {
                string key = Normalize(header[i]);
                int categoryScore = -1;
                int parameterScore = -1;

                // Exact names score highest and substring matches lower. The scores are
                // independent, so one column can win both roles: "Categoria parametro" scores 80
                // as category and 85 as parameter.
                if (key == "categoria" || key == "category" || key == "categorierevit" || key == "revitcategory")
                    categoryScore = 100;
                else if (key.Contains("categoria") || key.Contains("category"))
                    categoryScore = 80;
                else if (key.Contains("entity") || key.Contains("classeifc") || key.Contains("ifcclass"))
                    categoryScore = 65;
                else if (key.Contains("classe") || key.Contains("elemento") || key.Contains("element"))
                    categoryScore = 45;

                // Example: the header "Parametro;Categoria" gives parameterIndex 0 at i=0 and
                // categoryIndex 1 at i=1, which handles the reversed column order.
                if (key == "parametro" || key == "parameter" || key == "nomeparametro" || key == "parametername" || key == "basename")
                    parameterScore = 100;
                else if (key.Contains("parametro") || key.Contains("parameter") || key.Contains("basename"))
                    parameterScore = 85;
                else if (key.Contains("proprieta") || key.Contains("property") || key.Contains("attributo") || key.Contains("attribute") || key.Contains("requisito"))
                    parameterScore = 65;

                if (categoryScore > bestCategoryScore)
                {
                    bestCategoryScore = categoryScore;
                    categoryIndex = i;
                }

                if (parameterScore > bestParameterScore)
                {
                    bestParameterScore = parameterScore;
                    parameterIndex = i;
                }
            }
        }

        private void DetectSheetCsvColumns(string[] header, out int nameIndex, out int codeIndex, out int formatIndex)
        {
            // Name defaults to column 0, while code and format start unset (-1) so the fallback
            // below can tell whether any header matched.
            nameIndex = 0;
            codeIndex = -1;
            formatIndex = -1;

            if (header == null || header.Length == 0) return;

            int bestName = -1;
            int bestCode = -1;
            int bestFormat = -1;

            for (int i = 0; i < header.Length; i++)
            {
                string key = Normalize(header[i]);
                int nameScore = -1;
                int codeScore = -1;
                int formatScore = -1;

                // Each role is scored separately, so a header such as "Numero foglio" scores 75 as
                // both format ("foglio") and code ("numero"), and two roles can land on the same
                // column.
                if (key == "formato" || key == "format" || key == "sheetformat") formatScore = 100;
                else if (key.Contains("formato") || key.Contains("format") || key.Contains("dimensione") || key.Contains("size") || key.Contains("foglio")) formatScore = 75;

                if (key == "codifica" || key == "codicetavola" || key == "numerotavola" || key == "sheetnumber") codeScore = 100;
                else if (key.Contains("codifica") || key.Contains("codice") || key.Contains("numero") || key.Contains("sheetnumber") || key.Contains("tavolanumero")) codeScore = 75;

                if (key == "nometavola" || key == "titolotavola" || key == "sheetname" || key == "titolo") nameScore = 100;
                else if (key.Contains("nometavola") || key.Contains("titolotavola") || key.Contains("titolo") || key.Contains("contenuto") || key.Contains("descrizione") || key.Contains("elaborato") || key.Contains("sheetname")) nameScore = 75;

                if (formatScore > bestFormat) { bestFormat = formatScore; formatIndex = i; }
                if (codeScore > bestCode) { bestCode = codeScore; codeIndex = i; }
                if (nameScore > bestName) { bestName = nameScore; nameIndex = i; }
            }

            // Fallback coerente con il modello ambiente: Nome, Codifica, Formato.
            if (codeIndex < 0 && header.Length >= 3) codeIndex = 1;
            // With a one-column header, formatIndex becomes 1, which is out of range;
            // TryGetSheetCsvValue then reports that value as missing.
            if (formatIndex < 0) formatIndex = header.Length >= 3 ? 2 : 1;
        }

        private bool TryGetSheetCsvValue(string[] parts, int index, out string value)
        {
            value = "";
            // A negative index (unset column), a short row or a null array all give false with
            // value "".
            if (parts == null || index < 0 || index >= parts.Length) return false;
            // Returns false for fields that are present but blank after trimming, so callers can
            // treat empty cells like missing columns.
            value = parts[index]?.Trim() ?? "";
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Il CSV può avere già ordine Categoria;Parametro oppure Parametro;Categoria.
        /// Il parametro dati modello deve iniziare con pt* (ptCodCantiere, ptCodElemento...).
        /// </summary>
        private bool TryReadRequirementFromCsvParts(string[] parts, int categoryIndex, int parameterIndex, out string categoryName, out string parameterName)
        {
            categoryName = "";
            parameterName = "";
            // Both indices must fall inside the row; a row with fewer fields is rejected before
            // any fallback runs.
            if (parts == null || parts.Length <= Math.Max(categoryIndex, parameterIndex)) return false;

            categoryName = parts[categoryIndex].Trim();
            parameterName = parts[parameterIndex].Trim();

            // If the parameter cell is blank, the first field whose key starts with "pt" or
            // contains "param" is used. This can also be the field at the category index.
            if (string.IsNullOrWhiteSpace(parameterName))
                parameterName = parts.Select(x => x?.Trim() ?? "").FirstOrDefault(x => Normalize(x).StartsWith("pt") || Normalize(x).Contains("param")) ?? "";

            // If the category cell is blank, the first non-blank field that differs from the
            // parameter by key is used. For example, ["", "ptCodCantiere"] finds only the
            // parameter itself, so the category stays "" and the row is rejected.
            if (string.IsNullOrWhiteSpace(categoryName) && !string.IsNullOrWhiteSpace(parameterName))
            {
                string normalizedParameterName = Normalize(parameterName);
                categoryName = parts.Select(x => x?.Trim() ?? "")
                                    .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && Normalize(x) != normalizedParameterName) ?? "";
            }

            return !string.IsNullOrWhiteSpace(categoryName) && !string.IsNullOrWhiteSpace(parameterName);
        }

        /// <summary>
        /// Keywords are tested on the normalized name in order, and the first hit picks a built-in
        /// category. For example, "Muri esterni" becomes "muriesterni", which contains "muri" and
        /// resolves to OST_Walls. Curtain-wall names also resolve to walls.
        /// </summary>
        private Category ResolveModelCategoryFromCsv(string csvCategoryName, IEnumerable<Category> modelCategories)
        {
            string key = Normalize(csvCategoryName);
            BuiltInCategory? preferred = null;

            // The order of these tests matters: "bordisolaio" is checked before "solaio" (floors),
            // "facciatacontinua" before "muri"/"wall", and "arredifissi" before "arredi".
            if (key.Contains("bordisolaio") || key.Contains("slabedge")) preferred = BuiltInCategory.OST_EdgeSlab;
            else if (key.Contains("paviment") || key.Contains("solaio") || key == "floors") preferred = BuiltInCategory.OST_Floors;
            else if (key.Contains("facciatacontinua") || key.Contains("facciatecontinue") || key.Contains("curtainwall")) preferred = BuiltInCategory.OST_Walls;
            else if (key.Contains("muri") || key.Contains("wall")) preferred = BuiltInCategory.OST_Walls;
            else if (key.Contains("porte") || key.Contains("door")) preferred = BuiltInCategory.OST_Doors;
            else if (key.Contains("finestre") || key.Contains("finestra") || key.Contains("window")) preferred = BuiltInCategory.OST_Windows;
            else if (key.Contains("arredifissi") || key.Contains("casework")) preferred = BuiltInCategory.OST_Casework;
            else if (key.Contains("arredi") || key.Contains("arredo") || key.Contains("furniture")) preferred = BuiltInCategory.OST_Furniture;
            else if (key.Contains("modellogenerico") || key.Contains("modelligenerici") || key.Contains("genericmodel")) preferred = BuiltInCategory.OST_GenericModel;
            else if (key.Contains("telaiostrutturale") || key.Contains("structuralframing") || key.Contains("travi") || key.Contains("beam")) preferred = BuiltInCategory.OST_StructuralFraming;
            else if (key.Contains("pilastri") || key.Contains("colonne") || key.Contains("columns")) preferred = BuiltInCategory.OST_Columns;
            else if (key.Contains("fondazioni") || key.Contains("foundation")) preferred = BuiltInCategory.OST_StructuralFoundation;
            else if (key.Contains("tetti") || key.Contains("roof")) preferred = BuiltInCategory.OST_Roofs;
            else if (key.Contains("controsoffitti") || key.Contains("ceilings")) preferred = BuiltInCategory.OST_Ceilings;
            else if (key.Contains("ringhiere") || key.Contains("railing")) preferred = BuiltInCategory.OST_Railings;
            else if (key.Contains("scale") || key.Contains("stairs")) preferred = BuiltInCategory.OST_Stairs;
            else if (key.Contains("rampe") || key.Contains("ramp")) preferred = BuiltInCategory.OST_Ramps;
            else if (key.Contains("topografia") || key.Contains("toposolid") || key.Contains("solidotopografico")) preferred = BuiltInCategory.OST_Toposolid;

            // A failed or null built-in lookup falls through to name matching instead of returning
            // null.
            if (preferred.HasValue)
            {
                try
                {
                    Category byBuiltIn = Category.GetCategory(_doc, preferred.Value);
                    if (byBuiltIn != null) return byBuiltIn;
                }
                catch { }
            }

            // The fallback returns the first model category, in document order, whose key equals
            // the CSV key, contains it, or is contained in it. It returns null when nothing
            // matches.
            return modelCategories.FirstOrDefault(c => c != null && (Normalize(c.Name) == key || Normalize(c.Name).Contains(key) || key.Contains(Normalize(c.Name))));
        }

        /// <summary>
        /// Maps an IFC class to the Italian label that ResolveModelCategoryFromCsv recognises. For
        /// example, "IFCSLAB" gives "Pavimenti", whose key contains "paviment" and resolves to
        /// OST_Floors; "IfcMember" gives "Telaio strutturale", which resolves to structural
        /// framing. Unknown names are returned unchanged so the resolver can still try them.
        /// </summary>
        private string NormalizeIdsEntityName(string idsEntityName)
        {
            string key = Normalize(idsEntityName);
            if (key.Contains("ifccurtainwall")) return "Facciate continue";
            if (key.Contains("ifcwall")) return "Muri";
            if (key.Contains("ifcslab")) return "Pavimenti";
            if (key.Contains("ifcdoor")) return "Porte";
            if (key.Contains("ifcwindow")) return "Finestre";
            if (key.Contains("ifcroof")) return "Tetti";
            if (key.Contains("ifccovering")) return "Controsoffitti";
            if (key.Contains("ifcbeam") || key.Contains("ifcmember")) return "Telaio strutturale";
            if (key.Contains("ifccolumn")) return "Pilastri";
            if (key.Contains("ifcfooting") || key.Contains("ifcpile")) return "Fondazioni";
            if (key.Contains("ifcbuildingelementproxy") || key.Contains("ifcproxy")) return "Modelli generici";
            return idsEntityName;
        }

        /// <summary>
        /// Rimuove suffissi tecnici presenti nei file IDS forniti dalla committenza, per esempio: PT_CodElementoIFC.IFCCURTAINWALL -> PT_CodElementoIFC.
        /// </summary>
        private string CleanIdsEntityName(string idsEntityName)
        {
            // A blank input gives "", and a value that starts with a dot also reduces to "".
            if (string.IsNullOrWhiteSpace(idsEntityName)) return "";
            string value = idsEntityName.Trim();
            int dot = value.IndexOf('.');
            if (dot >= 0) value = value.Substring(0, dot);
            return value.Trim();
        }

        private string GetIdsFacetValue(XElement facet, string childName)
        {
            // Only direct children are searched, and they are matched by local name, so any XML
            // namespace is ignored.
            var child = facet.Elements().FirstOrDefault(x => x.Name.LocalName == childName);
            if (child == null) return "";

            // The first simpleValue under the child is preferred. Without one, the child's whole
            // text is used, which joins the text of all its descendants.
            var simpleValue = child.Descendants().FirstOrDefault(x => x.Name.LocalName == "simpleValue");
            if (simpleValue != null) return (simpleValue.Value ?? "").Trim();

            return (child.Value ?? "").Trim();
        }

        /// <summary>
        /// Returns an empty list when the path is blank or the file does not exist. Each
        /// specification contributes one row per entity for each property, so a specification with
        /// no named properties adds nothing.
        /// </summary>
        private List<RowData> ReadIdsRequirements(string idsPath, DefinitionFile sharedFile)
        {
            var result = new List<RowData>();
            if (string.IsNullOrWhiteSpace(idsPath) || !File.Exists(idsPath)) return result;

            XDocument doc;
            // DTDs are ignored and no resolver is set, so the reader does not process DTDs or load
            // external resources while parsing.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = XmlReader.Create(idsPath, readerSettings))
                doc = XDocument.Load(reader);
            var modelCategories = _doc.Settings.Categories
                .Cast<Category>()
                .Where(c => c.CategoryType == CategoryType.Model && !c.IsTagCategory)
                .ToList();

            // All definitions from every group are flattened once. Without a shared file the list
            // is empty, so every definition lookup below returns null.
            var allSharedDefs = sharedFile == null
                ? new List<Definition>()
                : sharedFile.Groups.SelectMany(g => g.Definitions.Cast<Definition>()).ToList();

            // Elements are matched by local name throughout, so the same code reads IDS files
            // whatever namespace they declare.
            var specs = doc.Descendants().Where(x => x.Name.LocalName == "specification").ToList();

            foreach (var spec in specs)
            {
                var entities = spec.Descendants().Where(x => x.Name.LocalName == "entity")
                    .Select(x => GetIdsFacetValue(x, "name"))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToList();

                // When no entity name is found, the specification's name attribute (or "") becomes
                // the single entity, so its properties still produce rows.
                if (entities.Count == 0) entities.Add(spec.Attribute("name") == null ? "" : spec.Attribute("name").Value);

                var props = spec.Descendants().Where(x => x.Name.LocalName == "property")
                    .Select(x => GetIdsFacetValue(x, "baseName"))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToList();

                foreach (string rawEntity in entities)
                {
                    string idsEntity = CleanIdsEntityName(rawEntity);
                    string csvEntity = NormalizeIdsEntityName(idsEntity);
                    // The category is resolved once per entity and reused for all of that entity's
                    // properties.
                    Category category = ResolveModelCategoryFromCsv(csvEntity, modelCategories);

                    foreach (string parameterName in props)
                    {
                        // The first definition with the same key wins, following group order and
                        // then definition order.
                        Definition def = allSharedDefs.FirstOrDefault(d => Normalize(d.Name) == Normalize(parameterName));
                        result.Add(new RowData
                        {
                            Categoria = category,
                            Definizione = def,
                            CategoriaCsv = csvEntity,
                            IfcEntity = idsEntity,
                            NomeParametro = parameterName,
                            Stato = category != null && (sharedFile == null || def != null) ? "OK" : "ERRORE"
                        });
                    }
                }
            }

            // Rows are de-duplicated by the normalized category, entity and parameter, keeping the
            // first occurrence; GroupBy keeps groups in order of first appearance.
            return result.GroupBy(x => Normalize(x.CategoriaCsv) + "|" + Normalize(x.IfcEntity) + "|" + Normalize(x.NomeParametro))
                         .Select(x => x.First())
                         .ToList();
        }

        private void BtnShared_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "TXT Files (*.txt)|*.txt";

            if (dialog.ShowDialog() != DialogResult.OK)
                return;

            // Sets both the stored path and the Revit application's shared-parameter file, which
            // OpenSharedParameterFile in BtnCsv_Click reads. The file's content is not checked
            // here.
            this.sharedParamPath = dialog.FileName;
            _doc.Application.SharedParametersFilename = this.sharedParamPath;
            SaveSheetLayoutsToModel();

            MessageBox.Show("TXT caricato correttamente");
        }

        private void BtnCsv_Click(object sender, EventArgs e)
        {
            // The TXT must be chosen first because the definitions come from the application
            // setting made in BtnShared_Click.
            if (string.IsNullOrEmpty(sharedParamPath))
            {
                MessageBox.Show("Carica prima il TXT");
                return;
            }

            var dialog = new OpenFileDialog();
            dialog.Filter = "CSV Files (*.csv)|*.csv";

            if (dialog.ShowDialog() != DialogResult.OK)
                return;

            this.assignedParameterCsvPath = dialog.FileName;
            SaveSheetLayoutsToModel();

            // The grid and preview rows are cleared before the shared file is opened, so an
            // invalid TXT leaves both empty.
            grid.Rows.Clear();
            previewData.Clear();

            var lines = System.IO.File.ReadAllLines(
                dialog.FileName);

            // Returns null when the file set as the application's shared-parameter file cannot be
            // read as one, which stops the load here.
            var sharedFile = _doc.Application.OpenSharedParameterFile();

            if (sharedFile == null)
            {
                MessageBox.Show(
                    "File TXT parametri condivisi non valido.");
                return;
            }

            var realCategories = _doc.Settings.Categories
                .Cast<Category>()
                .Where(c =>
                    c.CategoryType == CategoryType.Model &&
                    !c.IsTagCategory)
                .ToList();

            // The first line is always treated as the header. An empty file gives the default
            // columns 0 and 1, and the loop then has no rows.
            string[] header = lines.Length > 0 ? SplitFlexibleCsvLine(lines[0]) : new string[0];
            DetectModelDataCsvColumns(header, out int csvCategoryIndex, out int csvParameterIndex);

            foreach (var line in lines.Skip(1))
            {
                string[] parts = SplitFlexibleCsvLine(line);

                // Rows without both a category and a parameter are skipped and do not appear in
                // the grid.
                if (!TryReadRequirementFromCsvParts(parts, csvCategoryIndex, csvParameterIndex, out string csvCategory, out string paramName))
                    continue;

                Category matchedCategory = ResolveModelCategoryFromCsv(csvCategory, realCategories);

                // The definitions are searched again for every row, and the first with the same
                // key as the CSV parameter name is taken.
                Definition definition =
                    sharedFile.Groups
                    .SelectMany(g => g.Definitions.Cast<Definition>())
                    .FirstOrDefault(d =>
                        Normalize(d.Name) ==
                        Normalize(paramName));

                // Unlike the IDS path, both a category and a definition are always required for
                // OK.
                string state =
                    matchedCategory != null &&
                    definition != null
                    ? "OK"
                    : "ERRORE";

                // A missing match shows as an empty side, for example "Muri / " when no definition
                // was found, because concatenating null yields "".
                int rowIndex = grid.Rows.Add(
                    csvCategory,
                    paramName,
                    matchedCategory?.Name + " / " + definition?.Name,
                    state);

                grid.Rows[rowIndex].DefaultCellStyle.BackColor =
                    state == "OK"
                    ? System.Drawing.Color.LightGreen
                    : System.Drawing.Color.LightCoral;

                // Rows marked ERRORE are kept as well; BtnApply_Click filters only on the
                // definition, so a row with a definition but no category still reaches the binding
                // step.
                previewData.Add(new RowData
                {
                    Categoria = matchedCategory,
                    Definizione = definition,
                    CategoriaCsv = csvCategory,
                    NomeParametro = paramName,
                    Stato = state
                });
            }

            btnApply.Enabled = true;

            // Assignment runs immediately, so its own message box appears before the load
            // confirmation.
            BtnApply_Click(sender, e);

            MessageBox.Show("CSV caricato correttamente");
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            // All bindings are made in one transaction. An exception from any row skips Commit,
            // and disposing a started, uncommitted Revit transaction rolls it back.
            using (Transaction t =
                new Transaction(_doc, "Assign"))
            {
                t.Start();

                foreach (RowData row in
                    previewData.Where(row => row != null && row.Definizione != null))
                    {
                        BindSharedParameterToRequirement(row);
                    }

                t.Commit();
            }

            // The cached names are cleared after bindings change so old values are not reused.
            cachedBoundSharedParameterNames = null;
            MessageBox.Show("Parametri assegnati.");
        }

        private void BtnResetAssignments_Click(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show(
                "Vuoi eliminare il CSV/TXT caricato e rimuovere dal modello le associazioni dei parametri condivisi elencati?",
                "VALVINO BIM Composer",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes) return;

            // With no rows loaded in this session, LoadAssignmentPreviewData(false) is called to
            // repopulate previewData before unbinding.
            if (previewData.Count == 0)
                LoadAssignmentPreviewData(false);

            try
            {
                using (Transaction t = new Transaction(_doc, "VALVINO Reset Shared Parameter Bindings"))
                {
                    t.Start();

                    // Iterates over a copy of the list, and rows without a definition are skipped
                    // because there is nothing to unbind.
                    foreach (RowData row in previewData.ToList())
                    {
                        if (row == null || row.Definizione == null) continue;
                        try
                        {
                            // Each removal is guarded separately, so a definition that cannot be
                            // removed does not stop the rest of the rows.
                            _doc.ParameterBindings.Remove(row.Definizione);
                        }
                        catch
                        {
                            // Se il parametro non è più associabile, si continua con gli altri.
                        }
                    }

                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                // A failure of the transaction as a whole leaves the paths, preview rows and grid
                // unchanged, so the user can try again.
                MessageBox.Show("Reset associazioni non completato: " + ex.Message);
                return;
            }

            // Shared state is cleared only after a successful commit, which returns the tab to the
            // state where the TXT must be loaded first.
            sharedParamPath = "";
            assignedParameterCsvPath = "";
            previewData.Clear();
            grid.Rows.Clear();
            cachedBoundSharedParameterNames = null;
            if (btnApply != null) btnApply.Enabled = false;

            SaveSheetLayoutsToModel();

            MessageBox.Show("Associazione eliminata. Sezione riportata al punto di partenza.");
        }

    }
}
