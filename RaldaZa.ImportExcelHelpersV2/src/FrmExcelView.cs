/*
 * Shows an Excel workbook in an editable grid so the user can choose a sheet, a FaItem and option
 * values, and reports which sheet column carries each field. Each time the form becomes visible it
 * opens the file, or asks for one, and loads it through DevWorkBookHelpers. It can insert a title
 * row and two leading ident columns into every sheet, then fills the grid from the active sheet.
 * Grid edits go straight back into ActiveSheet's cells. The _binding flag keeps code-driven
 * refills of the grid and boxes from re-entering their handlers. Choices made in the boxes are
 * passed on to the shared ExcelFaConfigHelper.
 */
using DevExpress.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RaldaZa.ImportExcelHelpersV2
{
    /// <summary>
    /// 导入Excel的对话框：读取工作簿，把列绑定到方案的字段，并可给行打上标识
    /// </summary>
    public class FrmExcelView : Form
    {
        /// <summary>
        /// Shared form handed out by GetInstance; it is replaced only when it is null or disposed.
        /// </summary>
        private static FrmExcelView _instance;

        /// <summary>
        /// Read once from configFile; tempConfig and GetConfig return this same object.
        /// </summary>
        public readonly ExcelFaConfigHelper _excelFaConfig;
        /// <summary>
        /// A列中选中行的标记
        /// </summary>
        public readonly string checkFlag = "√";
        /// <summary>
        /// When non-empty, it picks every sheet's FaItem in place of the sheet name.
        /// </summary>
        private readonly string _defaultFa;
        /// <summary>
        /// Not readonly because GetInstance resets it on each call; an empty value makes
        /// OpenWorkbook ask for a file.
        /// </summary>
        private string _fileName;
        private readonly bool _isBanIdent;
        /// <summary>
        /// True makes OpenWorkbook set DialogResult to OK right after loading, which closes a modal
        /// form without user input.
        /// </summary>
        private readonly bool _skipConfirm;
        /// <summary>
        /// Replaced on every LoadWorkbook, which disposes the old one; it is also disposed with the
        /// form.
        /// </summary>
        private DevWorkBookHelpers _workBook;
        /// <summary>
        /// 在下拉框中为工作表选定的Fa
        /// </summary>
        private readonly Dictionary<string, FaItem> _faItems = new Dictionary<string, FaItem>();
        private readonly FlowLayoutPanel _bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly ComboBox _sheetBox = NewComboBox();
        private readonly ComboBox _faBox = NewComboBox();
        private readonly CheckBox _titleBox = new CheckBox { Text = "标题行", AutoSize = true };
        private readonly CheckBox _rowIdentBox = new CheckBox { Text = "行标识", AutoSize = true };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };
        /// <summary>
        /// 界面由代码填充时为true，此时不处理控件的事件
        /// </summary>
        private bool _binding;

        /// <param name="multiSheet">为true时导入每个可见的工作表</param>
        public FrmExcelView(string configFile, bool useFaAndOption, string defaultFa, string fileName, bool isBanIdent, bool skipConfirm, bool multiSheet)
        {
            _excelFaConfig = ExcelFaConfigHelper.GetExcelFaConfigHelper(configFile);
            _defaultFa = defaultFa;
            _fileName = fileName;
            _isBanIdent = isBanIdent;
            _skipConfirm = skipConfirm;
            Text = "导入Excel";
            Width = 900;
            Height = 600;

            // LoadWorkbook fills this box with the names of visible sheets; picking one rebuilds
            // the grid for that sheet.
            AddBox("工作表", _sheetBox, () => SetActiveSheet(Sheets[(string)_sheetBox.SelectedItem]));
            if (useFaAndOption)
            {
                // Captions are added in Items order, which ChangeFa relies on when it maps
                // SelectedIndex back to Items.
                _faBox.Items.AddRange(_excelFaConfig.Items.Select(fa => fa.Caption).ToArray());
                AddBox("方案", _faBox, ChangeFa);
                // Options marked IsNotVisible get no box.
                foreach (var option in _excelFaConfig.Options.Values.Where(option => !option.IsNotVisible))
                {
                    var box = NewComboBox();
                    var items = option.Optionitems.Any() ? option.Optionitems.Keys.ToList() : _excelFaConfig.GetOptionItemsByName<string>(option.Name);
                    box.Items.AddRange(items.ToArray());
                    // The initial selection is set before AddBox attaches the handler, so it does
                    // not call ChangeOption.
                    box.SelectedItem = _excelFaConfig.GetOptionValueByName<string>(option.Name);
                    AddBox(option.Name, box, () => ChangeOption(option, (string)box.SelectedItem));
                }
            }
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;
            _bar.Controls.AddRange(new Control[] { _titleBox, _rowIdentBox, ok, cancel });
            // Both boxes reload from the file, because the title row and ident columns are only
            // inserted during a load; a fresh load keeps them from being inserted twice.
            _titleBox.CheckedChanged += (sender, e) => LoadWorkbook();
            _rowIdentBox.CheckedChanged += (sender, e) => LoadWorkbook();

            _grid.CellValueChanged += (sender, e) =>
            {
                // Grid row and column indices equal sheet indices because SetActiveSheet builds
                // the grid from cell (0,0). RowIndex -1 is the header row, and _binding skips
                // values the code itself fills in. A null grid value is written as an empty
                // string.
                if (!_binding && e.RowIndex >= 0)
                    ActiveSheet.Cells[e.RowIndex, e.ColumnIndex].Value = Convert.ToString(_grid[e.ColumnIndex, e.RowIndex].Value);
            };
            // 下拉框的选择立即写回单元格
            _grid.CurrentCellDirtyStateChanged += (sender, e) =>
            {
                if (_grid.CurrentCell is DataGridViewComboBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // The empty handler keeps the grid from showing its default error dialog, for example
            // for a combo cell value that isn't among its items.
            _grid.DataError += (sender, e) => { };
            // The Fill grid is added before the Top bar, so the bar is docked first and the grid
            // fills only the space below it.
            Controls.Add(_grid);
            Controls.Add(_bar);
        }

        /// <summary>
        /// 共用的实例，没有或已释放时重新创建；它自动确认，并读取每次调用的文件
        /// </summary>
        public static FrmExcelView GetInstance(out bool isNew, string configFile, bool useFaAndOption, string defaultFa, string fileName, bool isBanIdent)
        {
            // Only a new instance uses configFile, useFaAndOption, defaultFa and isBanIdent; later
            // calls reuse the form and change only its file name. isNew tells the caller which
            // case happened.
            isNew = _instance == null || _instance.IsDisposed;
            if (isNew)
                _instance = new FrmExcelView(configFile, useFaAndOption, defaultFa, fileName, isBanIdent, true, false);
            _instance._fileName = fileName;
            return _instance;
        }

        public ExcelFaConfigHelper tempConfig => _excelFaConfig;
        public string ExcelPath { get; private set; }
        public WorksheetCollection Sheets => _workBook?.Workbook.Worksheets;
        public Worksheet ActiveSheet { get; private set; }
        public bool TitleIdentShowed => _titleBox.Checked;
        public bool RowIdentShowed => _rowIdentBox.Checked;
        /// <summary>
        /// 当前工作表隐藏列的序号，没有时为-1
        /// </summary>
        public int HiddenIndex { get; private set; } = -1;
        /// <summary>
        /// Null when there is no visible sheet.
        /// </summary>
        public FaItem FaModel => ActiveSheet == null ? null : GetFaModel(ActiveSheet.Name);
        /// <summary>
        /// Needs an active sheet. With the title row shown, it matches row 0 by Caption, which is
        /// the row LoadWorkbook filled.
        /// </summary>
        public List<MatchModel> MacthMatchModels => GetMacthMatchModels(ActiveSheet.Name);

        public ExcelFaConfigHelper GetConfig()
        {
            return _excelFaConfig;
        }

        /// <summary>
        /// 工作表对应的Fa：下拉框选定的，否则按defaultFa或工作表名称匹配
        /// </summary>
        public FaItem GetFaModel(string sheetName)
        {
            // A Fa picked in the box for this sheet wins. _faItems is not cleared on reload, so
            // the pick survives a reload.
            if (_faItems.TryGetValue(sheetName, out var fa)) return fa;
            return _excelFaConfig.GetMatchOrDefaultFaItem(string.IsNullOrEmpty(_defaultFa) ? sheetName : _defaultFa);
        }

        public List<MatchModel> GetMacthMatchModels(string sheetName)
        {
            return GetMacthMatchModels(Sheets[sheetName], TitleIdentShowed);
        }

        /// <summary>
        /// 每个字段一个绑定。有标题行时，列绑定第0行中写着其Caption的字段；否则表头是第一个能匹配到字段的
        /// 非空行，列绑定FaItem.GetMathed按其文字找到的字段
        /// </summary>
        private List<MatchModel> GetMacthMatchModels(Worksheet sheet, bool titleRow)
        {
            var fa = GetFaModel(sheet.Name);
            var fields = fa.Fields;
            // models has the same order as fields, so an index from fields.IndexOf addresses that
            // field's model.
            var models = fields.Select(field => new MatchModel { Name = field.Name, Caption = field.Caption, ReplaceMatch = field.ReplaceMatch }).ToList();
            // Scanning goes on while no model has a column, so the header is the first row with at
            // least one match. For example, with row 0 blank and row 1 holding a field's text,
            // rows 0 and 1 are read and then the loop stops.
            for (int row = 0; row <= sheet.Rows.LastUsedIndex && models.All(model => model.ColIndex == -1); row++)
            {
                foreach (var cell in sheet.Rows[row].ExistingCells)
                {
                    var text = cell.DisplayText.Trim();
                    // A text that finds no field gives IndexOf -1 and is skipped.
                    var index = fields.IndexOf(titleRow ? fields.Find(field => field.Caption == text) : fa.GetMathed(text));
                    // When two cells in the row match the same field, the cell visited first keeps
                    // the binding.
                    if (index != -1 && models[index].ColIndex == -1) models[index].ColIndex = cell.ColumnIndex;
                }
                if (titleRow) break;
            }
            return models;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // BeginInvoke defers loading until the form has finished showing, so the file dialog
            // has an owner and setting DialogResult can close the form.
            if (Visible) BeginInvoke(new Action(OpenWorkbook));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _workBook?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// 每次显示时读取文件，没有文件名时让用户选择
        /// </summary>
        private void OpenWorkbook()
        {
            ExcelPath = _fileName;
            if (string.IsNullOrEmpty(ExcelPath))
            {
                using (var dialog = new OpenFileDialog { Filter = "Excel|*.xls;*.xlsx" })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        // Cancelling the file dialog closes a modal form with Cancel and loads
                        // nothing.
                        DialogResult = DialogResult.Cancel;
                        return;
                    }
                    ExcelPath = dialog.FileName;
                }
            }
            LoadWorkbook();
            if (_skipConfirm) DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// 重新读取工作簿，并给每个工作表加上勾选的标题行和行标识列
        /// </summary>
        private void LoadWorkbook()
        {
            // Kept to reselect the same sheet after the reload; if that sheet is gone or hidden,
            // the first visible sheet is used.
            var activeName = ActiveSheet?.Name;
            _workBook?.Dispose();
            _workBook = new DevWorkBookHelpers();
            _workBook.LoadFile(ExcelPath);
            // Hidden sheets are left out of the selector and of the active choice, but the loop
            // below still changes every sheet.
            var visibleSheets = Sheets.Where(sheet => sheet.Visible).ToList();
            ActiveSheet = visibleSheets.Find(sheet => sheet.Name == activeName) ?? visibleSheets.FirstOrDefault();
            // Runs before the loop that passes _excelFaConfig.Idents to SetRowValidations.
            if (FaModel != null) _excelFaConfig.ChangeIdentFa(FaModel.Caption);
            foreach (var sheet in Sheets)
            {
                if (TitleIdentShowed)
                {
                    // Bindings are found by text in the unchanged rows, before row 0 is inserted.
                    var models = GetMacthMatchModels(sheet, false);
                    sheet.Rows.Insert(0);
                    for (int i = 0; i <= sheet.Columns.LastUsedIndex; i++)
                        sheet.Cells[0, i].Value = models.Find(model => model.ColIndex == i)?.Caption ?? "";
                    _workBook.SetHeadValidations(sheet, models);
                }
                if (RowIdentShowed)
                {
                    // Two inserts at index 0 shift the data two columns right, so the old column A
                    // becomes C.
                    sheet.Columns.Insert(0);
                    sheet.Columns.Insert(0);
                    // A1 and B1 are the top cells of the two new columns, which is the inserted
                    // title row when that box is checked.
                    _workBook.SetColumnStyle(sheet, "A1", "选择", 1024);
                    _workBook.SetColumnStyle(sheet, "B1", "标识", 2048);
                    _workBook.SetRowValidations(sheet, _excelFaConfig.Idents, checkFlag, true, _isBanIdent);
                }
            }
            // Without the flag, refilling the items would fire SelectedIndexChanged and call
            // SetActiveSheet partway through the load.
            _binding = true;
            _sheetBox.Items.Clear();
            _sheetBox.Items.AddRange(visibleSheets.Select(sheet => sheet.Name).ToArray());
            _binding = false;
            // With no visible sheet the grid keeps its previous contents.
            if (ActiveSheet != null) SetActiveSheet(ActiveSheet);
        }

        private void SetActiveSheet(Worksheet sheet)
        {
            ActiveSheet = sheet;
            _excelFaConfig.ChangeIdentFa(FaModel.Caption);
            HiddenIndex = _workBook.GetColumnHiddenIndex(sheet, null);
            // Setting both boxes under _binding keeps ChangeFa from saving the sheet's default Fa
            // into _faItems as if the user had chosen it.
            _binding = true;
            _sheetBox.SelectedItem = sheet.Name;
            _faBox.SelectedItem = FaModel.Caption;
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            // Columns run from 0 to LastUsedIndex and are named A, B and so on; a column of zero
            // width stays hidden in the grid.
            for (int c = 0; c <= sheet.Columns.LastUsedIndex; c++)
            {
                var name = ColumnName(c);
                _grid.Columns[_grid.Columns.Add(name, name)].Visible = sheet.Columns[c].Width != 0;
            }
            // Every row from 0 to LastUsedIndex gets a grid row, blank rows included, so grid
            // indices stay aligned with the sheet.
            for (int r = 0; r <= sheet.Rows.LastUsedIndex; r++)
            {
                var row = _grid.Rows[_grid.Rows.Add()];
                for (int c = 0; c < _grid.ColumnCount; c++)
                {
                    var cell = sheet.Cells[r, c];
                    // 有列表验证的单元格用其条目的下拉框编辑
                    var validation = sheet.DataValidations.LastOrDefault(v => v.Range.IsIntersecting(cell));
                    // If several validations cover the cell, the last one in the collection
                    // decides.
                    if (validation?.ValidationType == DataValidationType.List)
                    {
                        var box = new DataGridViewComboBoxCell();
                        // Union drops duplicates and adds the cell's current text when the list
                        // lacks it, so Criteria "Y,N" with text "" gives Y, N and an empty item.
                        box.Items.AddRange(validation.Criteria.Split(',').Union(new[] { cell.DisplayText }).ToArray());
                        row.Cells[c] = box;
                    }
                    // The value is set after any swap to a combo cell, so the new cell shows the
                    // sheet's text.
                    row.Cells[c].Value = cell.DisplayText;
                }
            }
            _binding = false;
        }

        private void ChangeFa()
        {
            // The pick is stored per sheet name, so each sheet keeps its own Fa across sheet
            // switches.
            _faItems[ActiveSheet.Name] = _excelFaConfig.Items[_faBox.SelectedIndex];
            _excelFaConfig.ChangeIdentFa(FaModel.Caption);
        }

        /// <summary>
        /// 子项为Optionitems的选项按其Key重设匹配；其它选项保存值，并把值设为IdentNames各条件选中的匹配
        /// </summary>
        private void ChangeOption(OptionItem option, string value)
        {
            if (option.Optionitems.TryGetValue(value, out var optionitem))
            {
                _excelFaConfig.ReSetIdentMatches(optionitem.Key);
                return;
            }
            _excelFaConfig.SetOptionValueByName(option.Name, value);
            // IdentNames is split on commas exactly as written, with no trimming; "a,b" calls
            // SetMatchValues twice with the same value.
            foreach (var identName in option.IdentNames.Split(','))
                _excelFaConfig.SetMatchValues(identName, value);
        }

        private void AddBox(string caption, ComboBox box, Action changed)
        {
            box.SelectedIndexChanged += (sender, e) =>
            {
                // Changes made under _binding are ignored, and so is a cleared selection (-1).
                if (!_binding && box.SelectedIndex != -1) changed();
            };
            _bar.Controls.Add(new Label { Text = caption, AutoSize = true });
            _bar.Controls.Add(box);
        }

        private static ComboBox NewComboBox()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        }

        private static string ColumnName(int index)
        {
            // Bijective base 26: 0 gives A, 25 gives Z, 26 gives AA, 27 gives AB, 701 gives ZZ and
            // 702 gives AAA.
            return (index >= 26 ? ColumnName(index / 26 - 1) : "") + (char)('A' + index % 26);
        }
    }
}
