/*
 * Builds the main window of the add-in: five tab pages whose native headers are hidden, with a
 * black strip of buttons above them doing the switching. The heavy setup of the Compile, Smart
 * Layout and Review tabs waits until each tab is first shown, and it runs once per window through
 * the *Initialized flags. Saved data is loaded in the constructor, and the whole control tree is
 * then restyled dark by a recursive pass. On closing, the form gathers its UI state and saves it,
 * writing the sheet layouts to the Revit document last. The window caption colours and the icon
 * are set through native calls, and a failure in either one is ignored.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.IFC;
using System.Collections.Generic;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Column indices of the review grid. Parameter columns start at index 5, after the fixed
        /// family, type, category, id and IFC class columns.
        /// </summary>
        const int ReviewFamilyColumn = 0;
        const int ReviewTypeColumn = 1;
        const int ReviewCategoryColumn = 2;
        const int ReviewIdColumn = 3;
        const int ReviewIfcClassColumn = 4;
        const int ReviewFirstParameterColumn = 5;
        
        /// <summary>
        /// The Revit document passed to the constructor. Every read or write of the model goes
        /// through it.
        /// </summary>
        Document _doc;

        string sharedParamPath = "";
        string assignedParameterCsvPath = "";
        string assignedParameterIdsPath = "";
        DataGridView grid;
        Button btnApply;
        Button btnResetAssignments;

        TabControl tabControl;
        Panel composerTabMenu;
        List<Button> composerTabButtons = new List<Button>();
        CheckedListBox clbFamilies;

        // ===== UI: parametro testo unico + più parametri numerici con formule =====
        ComboBox cmbTextParams;
        ComboBox cmbNumericParams;
        TextBox txtValue;
        Button btnApplyText;
        Button btnExecuteNumeric;
        Button btnAddTextParamRow;
        Button btnAddNumericParamRow;
        Button btnRemoveTextParamRow;
        Button btnRemoveNumericParamRow;
        ComboBox cmbSequenceParam;
        Button btnClearSequenceParam;
        TextBox txtSequencePrefix;
        NumericUpDown numSequenceStart;
        NumericUpDown numSequenceDigits;
        Button btnApplySequence;
        Label lblSequence;
        Label lblSequenceExample;
        Label lblIfcSettings;
        Label lblNativeGeometryHint;
        ComboBox cmbIfcPredefinedType;
        ComboBox cmbIfcExport;
        Button btnApplyIfcSettings;
        bool preserveParameterSelections = false;
        bool suppressCompileChoiceRestore = false;
        bool updatingCompileDropdownItems = false;
        bool allowCheckedListToggle = false;
        bool suppressCompileFamilyUpdate = false;
        bool restoringCompileChoices = false;
        const string MixedTextValuePlaceholder = "<valori diversi>";
        List<ComboBox> textParamCombos = new List<ComboBox>();
        List<TextBox> textValueBoxes = new List<TextBox>();
        List<Button> textClearButtons = new List<Button>();
        List<ComboBox> numericParamCombos = new List<ComboBox>();
        List<Button> numericClearButtons = new List<Button>();
        /// <summary>
        /// Names in this set are drawn greyed out in the sequence-parameter dropdown by
        /// DarkComboBox_DrawItem. The set does not stop them being picked.
        /// </summary>
        HashSet<string> blockedSequenceParamNames = new HashSet<string>();
        Dictionary<string, List<string>> cachedCompileTextParamsByFamily = new Dictionary<string, List<string>>();
        Dictionary<string, List<string>> cachedCompileNumericParamsByFamily = new Dictionary<string, List<string>>();

        List<RowData> previewData = new List<RowData>();

        DataGridView gridReview;
        CheckedListBox clbReviewFamilies;
        Button btnLoadReview;
        Button btnExportExcel;
        Button btnLoadReviewSharedParams;
        Button btnLoadReviewCsv;
        Button btnSelectAllReviewFamilies;
        ComboBox cmbDimensionViews;
        CheckedListBox clbDimensionViews;
        ComboBox cmbDimensionTypes;
        ComboBox cmbDimensionStrategy;
        Panel pnlDimensionPreview;
        Button btnExecuteDimensions;
        Label lblDimensionStatus;
        List<DimensionPreviewRect> dimensionPreviewRects = new List<DimensionPreviewRect>();
        List<DimensionPreviewLine> dimensionPreviewLines = new List<DimensionPreviewLine>();
        List<string> savedReviewFamilies = new List<string>();

        // ===== SMART LAYOUT UI + state =====
        DataGridView gridSheets;
        ListBox lstViews;
        ListBox lstSheetViews;
        Panel pnlSheetPreview;
        Label lblTitleBlockFamily;
        string selectedTitleBlockFamilyName = "";
        DataGridView gridTitleBlockParams;
        Button btnLoadSheetCsv;
        Button btnCreateSheets;
        Button btnCreateEmptySheet;
        Button btnExportPdf;
        Button btnApplyCsvSheetData;
        Button btnClearSheetCsv;
        Button btnAddViewToSheet;
        Button btnRemoveViewFromSheet;
        Button btnSaveSheetSetup;
        Button btnApplyViewScale;
        Button btnLoadTitleBlockParams;
        Button btnApplyTitleBlockParams;
        TextBox txtStandardsSource;
        CheckedListBox clbStandardsOptions;
        ComboBox cmbTitleBlockFamilies;
        ComboBox cmbViewScale;
        string draggingViewUid = "";
        bool isDraggingPreview = false;
        bool suppressViewScaleChange = false;
        HashSet<string> selectedPreviewViewUids = new HashSet<string>();
        Dictionary<CheckedListBox, int> checkedListLastIndex = new Dictionary<CheckedListBox, int>();
        Point lastMousePoint = Point.Empty;
        List<SheetLayoutData> savedSheetLayouts = new List<SheetLayoutData>();
        Dictionary<string, string> commonTitleBlockParams = new Dictionary<string, string>();
        /// <summary>
        /// Each flag is set once by EnsureActiveTabInitialized, the first time its tab is shown.
        /// OnFormClosing checks the compile and review flags before reading their lists back.
        /// </summary>
        bool smartLayoutInitialized = false;
        bool reviewInitialized = false;
        bool compileInitialized = false;
        List<ViewSheet> cachedNonPlaceholderSheets;
        List<string> cachedCompileFamilyNames;
        HashSet<string> cachedBoundSharedParameterNames;
        bool smartLayoutRefreshInProgress = false;

        Dictionary<string, List<string>> savedTextParamsByFamily = new Dictionary<string, List<string>>();
        Dictionary<string, Dictionary<string, string>> savedTextValuesByFamily = new Dictionary<string, Dictionary<string, string>>();
        Dictionary<string, List<string>> savedNumericParamsByFamily = new Dictionary<string, List<string>>();
        Dictionary<string, string> savedSequenceParamByFamily = new Dictionary<string, string>();
        Dictionary<string, string> savedSequencePrefixByFamily = new Dictionary<string, string>();
        Dictionary<string, int> savedSequenceDigitsByFamily = new Dictionary<string, int>();
        List<string> savedCompileFamilies = new List<string>();
        string savedIfcPredefinedType = "";
        string savedIfcExport = "";

        string savedStandardsSourcePath = "";
        List<string> savedStandardsOptions = new List<string>();

        Dictionary<string, List<PreviewRect>> previewRects = new Dictionary<string, List<PreviewRect>>();
        Dictionary<string, PreviewSheetBounds> previewSheetBounds = new Dictionary<string, PreviewSheetBounds>();
        Dictionary<string, PreviewModelRect> previewTitleBlockZones = new Dictionary<string, PreviewModelRect>();

        HashSet<string> cachedUsedModelFamilyNames = new HashSet<string>();
        Dictionary<string, string> cachedModelFamilyCategoryLabels = new Dictionary<string, string>();

        const string SheetLayoutSchemaName = "VALVINO_SheetLayoutStorage";
        const string SheetLayoutFieldName = "SheetLayoutPayload";
        const string AutoDimensionMarker = "VALVINO_AUTOQUOTATURA";

        const double SmartDimensionMinThicknessFeet = 0.328084; // 0.1 m reali
        const double SmartDimensionMinSpacingFeet = 1.312336; // 0.4 m reali
        const double SmartDimensionMinLengthFeet = 1.312336; // 0.4 m reali
        /// <summary>
        /// DWM window-attribute ids, passed to DwmSetWindowAttribute by TryApplyWhiteCaption.
        /// </summary>
        const int DWMWA_BORDER_COLOR = 34;
        const int DWMWA_CAPTION_COLOR = 35;
        const int DWMWA_TEXT_COLOR = 36;

        /// <summary>
        /// PreserveSig makes the HRESULT come back as an int instead of being thrown.
        /// TryApplyWhiteCaption ignores that value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Releases the native icon handle that Bitmap.GetHicon allocates in
        /// TryApplyValvinoBranding.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        public MainForm(Document doc)
        {
            _doc = doc;

            // ================= FINESTRA =================

            Text = "VALVINO BIM Composer";
            // Default size 1680x910. MinimumSize below keeps the window at least 1420x760 when the
            // user resizes it.
            Width = 1680;
            Height = 910;
            Font = new Font("Segoe UI", 9.5f);
            MinimumSize = new Size(1420, 760);
            MinimizeBox = true;
            ShowInTaskbar = true;
            // Reading Handle inside TryApplyWhiteCaption creates the window handle here, which
            // also fires OnHandleCreated.
            TryApplyValvinoBranding();
            TryApplyWhiteCaption();

            // ================= TAB =================

            tabControl = new BorderlessTabControl();
            // The tab control is placed by hand, starting at 38 px, just below the 36 px menu
            // strip added further down. Its height never drops below 100 px, even on a tiny client
            // area.
            tabControl.Dock = DockStyle.None;
            tabControl.Left = 0;
            tabControl.Top = 38;
            tabControl.Width = ClientSize.Width;
            tabControl.Height = Math.Max(100, ClientSize.Height - tabControl.Top);
            tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            // Flat buttons, owner drawing and a fixed 1x1 item size together shrink the native tab
            // headers to almost nothing. Switching is left to the buttons in composerTabMenu.
            tabControl.Appearance = TabAppearance.FlatButtons;
            tabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabControl.SizeMode = TabSizeMode.Fixed;
            tabControl.ItemSize = new Size(1, 1);
            tabControl.Padding = new Point(0, 0);
            tabControl.DrawItem += TabControl_DrawItem;
            // A tab change from any source refreshes the menu highlight and runs that tab's
            // one-time setup.
            tabControl.SelectedIndexChanged += (s, e) =>
            {
                UpdateComposerTabMenu();
                EnsureActiveTabInitialized();
            };

            // The order pages are added in fixes their indices: 0 Assign, 1 Compile, 2 Smart
            // Layout, 3 Standards, 4 Review. EnsureActiveTabInitialized and SelectComposerTab
            // depend on those numbers, so a reorder must update them.
            TabPage tabAssign = new TabPage("Assegna Parametri");
            TabPage tabCompile = new TabPage("Compila Parametri");
            TabPage tabSmartLayout = new TabPage("Smart Layout");
            TabPage tabStandards = new TabPage("Standard extractor");
            TabPage tabReview = new TabPage("Review");
            tabControl.TabPages.Add(tabAssign);
            tabControl.TabPages.Add(tabCompile);
            tabControl.TabPages.Add(tabSmartLayout);
            tabControl.TabPages.Add(tabStandards);
            tabControl.TabPages.Add(tabReview);

            composerTabMenu = new Panel();
            composerTabMenu.Dock = DockStyle.None;
            composerTabMenu.Left = 0;
            composerTabMenu.Top = 0;
            composerTabMenu.Width = ClientSize.Width;
            composerTabMenu.Height = 36;
            composerTabMenu.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            composerTabMenu.BackColor = Color.Black;

            // Both controls start at the top left, so the menu strip is brought to the front to
            // stay drawn above the tab control.
            Controls.Add(tabControl);
            Controls.Add(composerTabMenu);
            composerTabMenu.BringToFront();
            // Must run after the pages are added, since it makes one button per TabPage and copies
            // its text.
            BuildComposerTabMenu();

            BuildAssignParametersTab(tabAssign);
            BuildCompileParametersTab(tabCompile);
            BuildSmartLayoutTab(tabSmartLayout);
            BuildStandardsExtractorsTab(tabStandards);
            BuildReviewTab(tabReview);

            // Saved data is loaded after every tab is built, because these calls fill controls the
            // Build methods create.
            LoadSavedSheetLayouts();
            ReloadSavedAssignedParameterCsv();
            ApplySavedStandardsExtractorUi();
            RefreshTitleBlockParamsGridFromSaved();

            // The theme runs before MakeButtonsReadable so button widths are measured with the
            // final font. UpdateComposerTabMenu runs last because the theme recolours the menu
            // buttons grey and resets their font to regular. Only then is the black and bold
            // highlight put back.
            ApplyDarkTheme(this);
            MakeButtonsReadable(this);
            UpdateComposerTabMenu();
        }

        /// <summary>
        /// Lazy setup per tab. Each flag is set before its steps, so a tab is not set up again in
        /// this window even if a step throws. Tabs 0 and 3 have no deferred setup.
        /// </summary>
        void EnsureActiveTabInitialized()
        {
            if (tabControl == null) return;

            if (tabControl.SelectedIndex == 1 && !compileInitialized)
            {
                compileInitialized = true;
                ApplySavedCompileFamilies();
                ApplySavedIfcSettingsToUi();
                RestoreSavedCompileChoicesForSelection();
                return;
            }

            if (tabControl.SelectedIndex == 2 && !smartLayoutInitialized)
            {
                smartLayoutInitialized = true;
                LoadTitleBlockFamilies();
                InvalidateSheetLookupCache();
                EnsureExistingSheetsAreInLayoutList();
                RefreshSheetGridFromSavedData();
                RefreshAssociatedViewsList();

                // UI leggera: prima mostra il layout, poi carica la lista pesante delle viste del modello.
                pnlSheetPreview.Invalidate();
                // BeginInvoke posts the view-list load to the message queue, so the tab and its
                // preview paint first. The inner BeginInvoke queues the status refresh again,
                // after the list has been filled.
                BeginInvoke(new Action(() =>
                {
                    LoadAllInsertableViewsList();
                    BeginInvoke(new Action(QueueSmartLayoutStatusRefresh));
                    pnlSheetPreview.Invalidate();
                }));
                return;
            }

            if (tabControl.SelectedIndex == 4 && !reviewInitialized)
            {
                reviewInitialized = true;
                ApplySavedReviewFamilies();
            }
        }

        /// <summary>
        /// Does nothing unless the Smart Layout tab is showing. In that case it loads the view list
        /// synchronously if the list is still empty.
        /// </summary>
        void EnsureSmartLayoutViewsListReady()
        {
            if (tabControl == null || tabControl.SelectedIndex != 2) return;
            if (lstViews == null) return;
            if (lstViews.Items.Count == 0) LoadAllInsertableViewsList();
        }

        /// <summary>
        /// Out-of-range indices are ignored. Setting SelectedIndex raises SelectedIndexChanged only
        /// when the index really changes, so the explicit calls also cover re-selecting the current
        /// tab. The flags keep the setup from running twice.
        /// </summary>
        public void SelectComposerTab(int index)
        {
            if (tabControl == null) return;
            if (index < 0 || index >= tabControl.TabPages.Count) return;
            tabControl.SelectedIndex = index;
            UpdateComposerTabMenu();
            EnsureActiveTabInitialized();
            if (index != 2) EnsureSmartLayoutViewsListReady();
        }

        void BuildComposerTabMenu()
        {
            if (composerTabMenu == null || tabControl == null) return;

            composerTabMenu.Controls.Clear();
            composerTabButtons.Clear();

            // Buttons are 165 px wide with a 22 px gap, so they step by 187 px. Five tabs give
            // left edges 12, 199, 386, 573 and 760.
            int x = 12;
            for (int i = 0; i < tabControl.TabPages.Count; i++)
            {
                // The loop variable is copied because a for-loop variable is one shared variable.
                // A lambda capturing i directly would see its final value, which is the page
                // count, on every click.
                int tabIndex = i;
                Button b = new Button();
                b.Text = tabControl.TabPages[i].Text;
                b.Left = x;
                b.Top = 6;
                b.Width = 165;
                b.Height = 24;
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = Color.Black;
                b.ForeColor = Color.FromArgb(220, 220, 220);
                b.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
                b.Cursor = Cursors.Hand;
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(28, 28, 28);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(45, 45, 45);
                b.Click += (s, e) =>
                {
                    // Mirrors the SelectedIndexChanged handler for the case where the clicked tab
                    // is already selected and no event fires.
                    tabControl.SelectedIndex = tabIndex;
                    UpdateComposerTabMenu();
                    EnsureActiveTabInitialized();
                    EnsureSmartLayoutViewsListReady();
                };

                composerTabMenu.Controls.Add(b);
                composerTabButtons.Add(b);
                x += b.Width + 22;
            }

            // Applies the initial highlight to the button of the tab that is currently selected.
            UpdateComposerTabMenu();
        }

        /// <summary>
        /// Only the highlight changes here. The font is recreated on each call because bold and
        /// regular need separate Font objects; the font it replaces is disposed.
        /// </summary>
        void UpdateComposerTabMenu()
        {
            if (composerTabButtons == null || tabControl == null) return;

            for (int i = 0; i < composerTabButtons.Count; i++)
            {
                bool selected = i == tabControl.SelectedIndex;
                composerTabButtons[i].BackColor = selected ? Color.FromArgb(24, 24, 24) : Color.Black;
                composerTabButtons[i].ForeColor = Color.White;
                Font oldFont = composerTabButtons[i].Font;
                composerTabButtons[i].Font = new Font("Segoe UI", 9.5f, selected ? FontStyle.Bold : FontStyle.Regular);
                // The setter keeps the old font when the new one is equal, so only a replaced font
                // is disposed.
                if (!ReferenceEquals(composerTabButtons[i].Font, oldFont)) oldFont.Dispose();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // DWM caption colours belong to a window handle, so they are set again whenever a
            // handle is created or recreated.
            TryApplyWhiteCaption();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The compile choices and the grid selection are gathered first, because the saves
            // below persist that state. The sheet layouts are written to the model last. The
            // Compile and Review lists hold the saved choices only once their tab has been set up
            // in this window, so they are read back only then.
            if (compileInitialized) SaveCompileParameterChoices();
            SyncSheetSelectionFromGrid();

            if (reviewInitialized && clbReviewFamilies != null)
                savedReviewFamilies = clbReviewFamilies.CheckedItems.Cast<string>().ToList();
            SaveStandardsExtractorUiState();
            SaveSheetLayoutsToModel();
            base.OnFormClosing(e);
        }

        void TryApplyValvinoBranding()
        {
            try
            {
                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Candidate logo paths are tried in order: next to the assembly under Assets,
                // beside the assembly, then a fixed path. FirstOrDefault gives null when none
                // exists, and the check below then returns early.
                string logoPath = new[]
                {
                    Path.Combine(assemblyFolder ?? "", "Assets", "Logo VALVINO.jpg"),
                    Path.Combine(assemblyFolder ?? "", "Logo VALVINO.jpg"),
                    @"C:\Users\utente.demo\Desktop\Logo VALVINO.jpg"
                }.FirstOrDefault(File.Exists);

                if (string.IsNullOrWhiteSpace(logoPath)) return;

                using (Bitmap source = new Bitmap(logoPath))
                using (Bitmap icon32 = new Bitmap(source, new Size(32, 32)))
                {
                    // The logo is scaled to 32x32 and turned into the form icon through a native
                    // icon handle; the icon keeps its own copy, so the handle is destroyed.
                    IntPtr hIcon = icon32.GetHicon();
                    Icon = (Icon)Icon.FromHandle(hIcon).Clone();
                    DestroyIcon(hIcon);
                }
            }
            catch
            {
                // Nessun blocco se il logo non e' disponibile in questa macchina.
            }
        }

        void TryApplyWhiteCaption()
        {
            try
            {
                // ColorTranslator.ToWin32 turns each colour into the COLORREF integer that
                // DwmSetWindowAttribute expects, passed by reference with a 4-byte size.
                int white = ColorTranslator.ToWin32(Color.White);
                int black = ColorTranslator.ToWin32(Color.Black);
                int grayBorder = ColorTranslator.ToWin32(Color.FromArgb(190, 190, 190));
                DwmSetWindowAttribute(Handle, DWMWA_CAPTION_COLOR, ref white, sizeof(int));
                DwmSetWindowAttribute(Handle, DWMWA_TEXT_COLOR, ref black, sizeof(int));
                DwmSetWindowAttribute(Handle, DWMWA_BORDER_COLOR, ref grayBorder, sizeof(int));
            }
            catch
            {
                // Nessun blocco se DWM non supporta queste decorazioni su Win10.
            }
        }

        void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Paints each header black and centres its text. The selected header is bold white,
            // the others regular grey. The font is disposed right after drawing.
            bool selected = e.Index == tabControl.SelectedIndex;
            Rectangle bounds = e.Bounds;

            using (SolidBrush bg = new SolidBrush(Color.Black))
                e.Graphics.FillRectangle(bg, bounds);

            string text = tabControl.TabPages[e.Index].Text;
            Color textColor = selected ? Color.White : Color.FromArgb(190, 190, 190);
            using (Font font = new Font("Segoe UI", 9.5f, selected ? FontStyle.Bold : FontStyle.Regular))
                TextRenderer.DrawText(
                    e.Graphics,
                    text,
                    font,
                    bounds,
                    textColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Recursive pass over the whole control tree. Ordinary buttons get at least 32 px of
        /// height and their text width plus 28 px. A 90 px label in an 80 px button gives a width
        /// of 118. Buttons tagged "CompactClear" are forced to 24x26 instead.
        /// </summary>
        void MakeButtonsReadable(Control root)
        {
            foreach (Control c in root.Controls)
            {
                Button b = c as Button;
                if (b != null)
                {
                    b.AutoSize = false;
                    if (b.Tag != null && b.Tag.ToString() == "CompactClear")
                    {
                        b.Width = 24;
                        b.Height = 26;
                    }
                    else
                    {
                        b.Height = Math.Max(b.Height, 32);
                        b.Width = Math.Max(b.Width, TextRenderer.MeasureText(b.Text, b.Font).Width + 28);
                    }
                    b.Cursor = Cursors.Hand;
                    // Clearing Region drops any custom clip shape so the whole rectangle is drawn
                    // and clickable.
                    b.Region = null;
                }

                // Text boxes, combos and numeric inputs are never shorter than 30 px.
                if (c is ComboBox || c is TextBox || c is NumericUpDown)
                    c.Height = Math.Max(c.Height, 30);

                if (c.HasChildren) MakeButtonsReadable(c);
            }
        }

        /// <summary>
        /// Sets the root's colours and then styles each child by its kind. A child with children is
        /// passed back in as a root. The font is reset on every control visited, so this runs
        /// before any step that depends on button fonts.
        /// </summary>
        void ApplyDarkTheme(Control root)
        {
            Color dark = Color.Black;
            Color inputDark = Color.Black;
            Color textColor = Color.FromArgb(235, 235, 235);
            Color readableText = Color.FromArgb(235, 235, 235);
            Color buttonGray = Color.FromArgb(82, 82, 82);
            Color buttonGrayPressed = Color.FromArgb(52, 52, 52);

            root.BackColor = dark;
            root.ForeColor = readableText;

            foreach (Control c in root.Controls)
            {
                bool isInputControl =
                    c is TextBox ||
                    c is ComboBox ||
                    c is ListBox ||
                    c is CheckedListBox ||
                    c is NumericUpDown;

                // Input and non-input controls both end up on black. Only their text colour
                // differs, and both of those are the same light grey.
                c.BackColor = isInputControl ? inputDark : dark;
                c.ForeColor = isInputControl ? textColor : readableText;
                c.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

                if (c is ComboBox combo)
                    StyleDarkComboBox(combo);

                if (c is Button button)
                {
                    button.BackColor = buttonGray;
                    button.ForeColor = Color.White;
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderSize = 0;
                    button.FlatAppearance.BorderColor = Color.FromArgb(90, 90, 90);
                    button.FlatAppearance.MouseOverBackColor = Color.FromArgb(105, 105, 105);
                    button.FlatAppearance.MouseDownBackColor = buttonGrayPressed;
                    button.Region = null;
                }

                if (c is TextBox textBox)
                {
                    textBox.BorderStyle = BorderStyle.FixedSingle;
                    textBox.Height = Math.Max(textBox.Height, 30);
                }

                if (c is Panel panel)
                    panel.BorderStyle = BorderStyle.None;

                // The pattern variable hides the grid field inside this block, so these lines
                // style whatever grid is being visited. Cells stay light with black text, in
                // contrast to the black grid background and dark headers.
                if (c is DataGridView grid)
                {
                    grid.Region = null;
                    grid.BorderStyle = BorderStyle.None;
                    grid.BackgroundColor = Color.Black;
                    grid.GridColor = Color.FromArgb(45, 45, 45);
                    grid.EnableHeadersVisualStyles = false;
                    grid.RowTemplate.Height = Math.Max(grid.RowTemplate.Height, 28);
                    grid.ColumnHeadersHeight = Math.Max(grid.ColumnHeadersHeight, 30);
                    grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(18, 18, 18);
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = readableText;
                    grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
                    grid.DefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
                    grid.DefaultCellStyle.ForeColor = Color.Black;
                    grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(80, 80, 80);
                    grid.DefaultCellStyle.SelectionForeColor = Color.White;
                }

                if (c.HasChildren)
                    ApplyDarkTheme(c);
            }
        }

        void StyleDarkComboBox(ComboBox comboBox)
        {
            comboBox.BackColor = Color.Black;
            comboBox.ForeColor = Color.White;
            comboBox.FlatStyle = FlatStyle.Flat;
            // OwnerDrawFixed is what makes DarkComboBox_DrawItem run. Without it the combo draws
            // its own list colours.
            comboBox.DrawMode = DrawMode.OwnerDrawFixed;
            comboBox.ItemHeight = Math.Max(comboBox.ItemHeight, 24);
            comboBox.Height = Math.Max(comboBox.Height, 30);
            // Removing the handler before adding it keeps exactly one subscription when a combo is
            // styled more than once, for example by repeated theme passes.
            comboBox.DrawItem -= DarkComboBox_DrawItem;
            comboBox.DrawItem += DarkComboBox_DrawItem;
        }

        void DarkComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null) return;

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (SolidBrush background = new SolidBrush(selected ? Color.FromArgb(70, 70, 70) : Color.Black))
                e.Graphics.FillRectangle(background, e.Bounds);

            string text = "";
            // Index is -1 when the edit portion is drawn with no selected item, so the combo's
            // current Text is shown instead.
            if (e.Index >= 0 && e.Index < comboBox.Items.Count)
                text = comboBox.Items[e.Index].ToString();
            else
                text = comboBox.Text;

            // The grey text applies only to cmbSequenceParam. Other combos draw every entry white.
            bool alreadyUsed = comboBox == cmbSequenceParam
                && !string.IsNullOrWhiteSpace(text)
                && blockedSequenceParamNames != null
                && blockedSequenceParamNames.Contains(text);

            // Text is inset 3 px on each side and centred vertically. The selected row gets a grey
            // background.
            TextRenderer.DrawText(
                e.Graphics,
                text,
                comboBox.Font,
                new Rectangle(e.Bounds.Left + 3, e.Bounds.Top, e.Bounds.Width - 6, e.Bounds.Height),
                alreadyUsed ? Color.FromArgb(125, 125, 125) : Color.White,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }
    }
}
