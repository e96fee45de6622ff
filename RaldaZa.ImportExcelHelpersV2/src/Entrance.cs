/*
 * Shows a modal FrmExcelView dialog in which a worksheet is chosen, then turns rows of that sheet
 * into objects. Each object's Ident, Ident2, BmGroup and Values properties are set by name through
 * reflection. Two readers exist: a marker-column reader used when RowIdentShowed is set, and a
 * rule-based reader that classifies rows by the configured Idents, by the hidden note column, by
 * merged heading rows and by "工程名称" rows. Each reader comes in a generic List<T> form and in a
 * Type-based form that builds List<t> at runtime for a wrapper's CDataRows property. GetValues
 * supplies the per-row dictionary of named cell texts to every reader.
 */
using DevExpress.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RaldaZa.ImportExcelHelpersV2
{
    /// <summary>
    /// 如果有大的调整，不建议修正原版本，建议新开内部类
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class Entrance
    {
        /// <summary>
        /// Assigns value only when the target type has a public property named valueType, so a
        /// missing property is ignored and row types can declare just the fields they need. The
        /// value must fit the property's type, or PropertyInfo.SetValue throws.
        /// </summary>
        private void SetValue(Dictionary<String, PropertyInfo> propertyInfo, Object instance, Object value, String valueType)
        {
            if (propertyInfo.ContainsKey(valueType))
            {
                propertyInfo[valueType].SetValue(instance, value, null);
            }
        }

        /// <summary>
        /// Builds a name-to-text map for one row from the match models bound to this sheet's name.
        /// A duplicate model Name makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, string> GetValues(Worksheet worksheet, int row, FrmExcelView frmExcelView)
        {
            var values = new Dictionary<string, string>();
            var models = frmExcelView.GetMacthMatchModels(worksheet.Name);
            foreach (var item in models)
            {
                // ColIndex -1 marks an unbound model, which gets no entry at all rather than an
                // empty one.
                if (item.ColIndex == -1)
                {
                    continue;
                }
                var val = worksheet.Cells[row, item.ColIndex].DisplayText;
                //列的绑定不规范时会获取不到数据
                if (String.IsNullOrEmpty(val))
                {
                    // An empty bound cell under a merged header in row 0 is searched across the
                    // merged columns from left to right, and the first non-empty text wins.
                    // Example: a header merged over columns 3 to 5 gives LeftColumnIndex 3,
                    // ColumnCount 3 and mergEnd 6. If column 3 is empty in this row and column 4
                    // has text, the loop reads 3, then 4, and stops.
                    if (worksheet.Cells[0, item.ColIndex].IsMerged)
                    {
                        var range = worksheet.Cells[0, item.ColIndex].GetMergedRanges().First();
                        //按理说，每一个cell对象都已经放到对应的map里面了，但合并项是需要特殊处理，不然按忽略
                        int mergStart = range.LeftColumnIndex;
                        int mergEnd = range.LeftColumnIndex + range.ColumnCount;
                        // The do-while reads the left column at least once, even when that is the
                        // bound column already read. mergEnd is exclusive.
                        do
                        {
                            val = worksheet.Cells[row, mergStart].DisplayText;
                            mergStart++;
                        } while (String.IsNullOrEmpty(val) && mergStart < mergEnd);
                    }
                }
                // ReplaceMatch is a regex pattern, and every match is deleted. Example: pattern
                // "\s" turns "1 200" into "1200".
                if (!String.IsNullOrEmpty(item.ReplaceMatch))
                {
                    val = Regex.Replace(val, item.ReplaceMatch, "");
                }
                values.Add(item.Name, val);
            }
            return values;
        }
        /// <summary>
        /// Name of the active sheet from the last accepted dialog of GetRowData or
        /// GetRowDataHideForm.
        /// </summary>
        public string SheetName { get; set; }
        /// <summary>
        /// Config taken from the dialog's tempConfig at the same moment as SheetName.
        /// </summary>
        public ExcelFaConfigHelper Config { get; set; }
        /// <summary>
        /// Creates a dialog, shows it modally and disposes it when done. Returns null on any result
        /// other than OK, or when no sheet is active. SheetName and Config are assigned before the
        /// null-sheet check, so after that null return SheetName is left null.
        /// </summary>
        public List<T> GetRowData<T>(string configFile, bool useFaAndOption = true, string defaultFa = null, string fileName = null, bool isBanIdent = false, bool skipConfirm = true) where T : new()
        {
            using (FrmExcelView frmExcelView = new FrmExcelView(configFile, useFaAndOption, defaultFa, fileName, isBanIdent, skipConfirm, false))
            {
                var dialog = frmExcelView.ShowDialog();
                if (dialog == DialogResult.OK)
                {
                    this.SheetName = frmExcelView.ActiveSheet?.Name;
                    this.Config = frmExcelView.tempConfig;
                    if (this.SheetName == null) return null;
                    if (frmExcelView.RowIdentShowed)
                        return GetExcelRows<T>(frmExcelView);
                    else
                        return GetExcelRowsOfUnident<T>(frmExcelView);
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the form from FrmExcelView.GetInstance instead of constructing one, and does not
        /// dispose it. newFileName is set from ExcelPath on both the OK and the other path. The
        /// window size and taskbar flag saved here are restored on both paths before returning.
        /// </summary>
        public List<T> GetRowDataHideForm<T>(Object parentForm, out String newFileName, string configFile, bool useFaAndOption = true, string defaultFa = null, string fileName = null) where T : new()
        {
            bool isNew;

            FrmExcelView frmExcelView;

            frmExcelView = FrmExcelView.GetInstance(out isNew, configFile, useFaAndOption, defaultFa, fileName, false);

            Boolean showInTaskBar = frmExcelView.ShowInTaskbar;
            Int32 width = frmExcelView.Width;
            Int32 height = frmExcelView.Height;

            // Only an instance reported as new is shrunk to zero size and kept off the taskbar
            // while the dialog is shown. An instance that is not new keeps its current size.
            if (isNew)
            {
                //隐藏窗体，避免闪屏幕
                frmExcelView.ShowInTaskbar = false;
                frmExcelView.Width = 0;
                frmExcelView.Height = 0;
            }

            // parentForm is cast to Form, so passing an object of any other type throws
            // InvalidCastException here.
            frmExcelView.Owner = (Form)parentForm;

            var dialog = frmExcelView.ShowDialog((Form)parentForm);
            if (dialog == DialogResult.OK)
            {
                newFileName = frmExcelView.ExcelPath;

                // The saved size is restored before the rows are read, so the next call on this
                // form starts from its normal size.
                frmExcelView.ShowInTaskbar = showInTaskBar;
                frmExcelView.Width = width;
                frmExcelView.Height = height;

                this.SheetName = frmExcelView.ActiveSheet?.Name;
                this.Config = frmExcelView.tempConfig;
                if (this.SheetName == null) return null;

                if (frmExcelView.RowIdentShowed)
                    return GetExcelRows<T>(frmExcelView);
                else
                    return GetExcelRowsOfUnident<T>(frmExcelView);
            }
            else
            {
                newFileName = frmExcelView.ExcelPath;

                frmExcelView.ShowInTaskbar = showInTaskBar;
                frmExcelView.Width = width;
                frmExcelView.Height = height;
                return null;
            }
        }

        /// <summary>
        /// Marker-column mode takes a row only when its column 0 text equals checkFlag. Column 1
        /// becomes the Ident, and rows whose column 1 is empty or equals "标题" are skipped. Every
        /// record gets a fresh Guid in BmGroup, so each row forms its own group.
        /// </summary>
        private List<T> GetExcelRows<T>(FrmExcelView frmExcelView) where T : new()
        {
            var worksheet = frmExcelView.ActiveSheet;
            var typeArr = typeof(T).GetProperties().ToDictionary(p => p.Name);

            List<T> list = new List<T>();
            var hiddenIndex = frmExcelView.HiddenIndex;
            // lastIndex is captured once and the bound is inclusive, so the last used row is read
            // too.
            for (int i = 0, lastIndex = worksheet.Rows.LastUsedIndex; i <= lastIndex; i++)
            {
                if (worksheet.Cells[i, 0].Value.ToString() != frmExcelView.checkFlag) continue;

                var rowData = worksheet.Cells[i, 1].Value.ToString();
                if (string.IsNullOrEmpty(rowData) || rowData == "标题") continue;
                var item = new T();
                SetValue(typeArr, item, rowData, "Ident");
                // For idents containing "工程", the text inside the first pair of parentheses in the
                // hidden column becomes Ident2. Example: "A(B)" gives "B". Without parentheses the
                // failed Match has an empty Value, so Ident2 becomes "".
                if (hiddenIndex != -1 && rowData.Contains("工程"))
                {
                    var match = Regex.Match(worksheet.Cells[i, hiddenIndex].DisplayText, "(?<=\\().*?(?=\\))");
                    if (match is not null)
                    {
                        SetValue(typeArr, item, match.Value, "Ident2");
                    }
                }
                SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Rule-based mode. It first finds the header: the first non-blank row, starting at row 1
        /// when there is a title row and at row 0 otherwise. Rows up to and including the header
        /// are then skipped. identSuccess carries over between rows, so an unmatched row can still
        /// become a continuation record after an earlier row moved the cursor. The header search
        /// ends at the last used row, so a blank sheet gives no rows.
        /// </summary>
        private List<T> GetExcelRowsOfUnident<T>(FrmExcelView frmExcelView) where T : new()
        {
            var worksheet = frmExcelView.ActiveSheet;
            // Starting at 0 when there is a title row makes the first increment test row 1.
            // Starting at -1 makes it test row 0.
            var index = frmExcelView.TitleIdentShowed ? 0 : -1;
            String header;
            // A row counts as blank only when every existing cell is empty after trimming. The
            // loop stops at the first non-blank row, or at the last used row, so a blank sheet
            // gives no rows.
            do
            {
                index++;
                header = string.Join("", worksheet.Rows[index].ExistingCells.Select(p => p.Value.ToString().Trim()));
            } while (string.IsNullOrEmpty(header) && index < worksheet.Rows.LastUsedIndex);

            int rowIndex = frmExcelView.TitleIdentShowed ? 1 : 0; // 是否有标题行
            // identSuccess becomes true only when IdentRows moved i, which happens after a "工程名称"
            // row. Any recognized row that leaves i unchanged resets it to false. While it stays
            // true, unrecognized non-empty rows become "续前项" records.
            bool identSuccess = false;
            List<T> list = new List<T>();
            var typeArr = typeof(T).GetProperties().ToDictionary(p => p.Name);

            for (int i = rowIndex; i < worksheet.Rows.LastUsedIndex + 1; i++)
            {
                // Skips rows up to and including the header. Example: title row 0, blank row 1 and
                // header row 2 give index 2, so reading starts at row 3.
                if (i <= index) continue;
                //先查对应的规则，识别为哪里的数据。

                var identMatched = false;
                //特殊情况是根据ident为清单或则定额的时候，只要匹配中其中一个项目编码的，直接就识别为当前ident
                foreach (var item in frmExcelView._excelFaConfig.Idents)
                {
                    // Idents with no match rules take no part in classifying rows.
                    if (!item.Value.Matches.Any()) continue;
                    //清单和定额特殊处理，根据规则识别json的正则指定那个项目编码，来判断，如果识别到，直接录入。
                    if (item.Key == "清单" || item.Key == "定额")
                    {
                        // rbTag is the key of the first rule whose Use flag is set. When no rule
                        // qualifies, FirstOrDefault gives a default pair with an empty key, and
                        // the block is skipped.
                        string? rbTag = item.Value.Matches.FirstOrDefault(p => p.Value.Use).Key;
                        if (!string.IsNullOrEmpty(rbTag))
                        {
                            // The column to test is the match model whose Caption equals the rule
                            // key. Without such a model, the row goes straight to IdentRows.
                            var model = frmExcelView.MacthMatchModels.Where(t => t.Caption == rbTag).FirstOrDefault();

                            if (model != null)
                            {
                                var itemString = worksheet.Cells[i, model.ColIndex].Value.ToString();
                                var matchString = item.Value.Matches[rbTag].Match;
                                // On a match, the record's Ident is the ident's key ("清单" or
                                // "定额"). identSuccess is cleared, so continuation tagging stops
                                // until the next project-name row. The break ends the scan of
                                // idents for this row.
                                if (Regex.IsMatch(itemString, matchString))
                                {
                                    var entity = new T();
                                    var listName = item.Key;
                                    SetValue(typeArr, entity, listName, "Ident");
                                    SetValue(typeArr, entity, Guid.NewGuid(), "BmGroup");
                                    SetValue(typeArr, entity, GetValues(worksheet, i, frmExcelView), "Values");
                                    list.Add(entity);
                                    identMatched = true;
                                    identSuccess = false;
                                    break;
                                }
                            }
                            //不在识别规则中的项目编码，打上续前项标签
                            int before = i;
                            // i is passed by ref so that a project-name row can move the loop
                            // cursor past its merged block. Comparing before with i shows whether
                            // that happened.
                            if (IdentRows(frmExcelView, worksheet, typeArr, header, ref i, ref list))
                            {
                                identMatched = true;
                                identSuccess = before != i;
                                break;
                            }

                        }
                    }
                    else //普通非清单定额类的，如清单工料机等，正常判断，必须包含全部项目编码
                    {
                        int before= i; 
                        // IdentRows does not look at the current ident, so for a given row it
                        // answers the same whichever ident calls it. A false answer changes
                        // neither i nor the list, which makes repeated calls harmless.
                        if (IdentRows(frmExcelView, worksheet, typeArr, header, ref i, ref list))
                        {
                            identMatched = true;
                            identSuccess = before != i;
                            break;
                        }
                    }
                  
                }
                //not ident
                if (!identMatched & identSuccess)
                {
                    if (worksheet.Rows[i].ExistingCells.Any(x => !string.IsNullOrEmpty(x.DisplayText)))
                    {
                        var item = new T();
                        //如果已经识别到，并且标签归属了不同的工程，则创建新的【续前项】标签
                        //应该不存在空格？不过程序上加个判断更健壮。
                        SetValue(typeArr, item, "续前项", "Ident");
                        SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                        SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <returns>分析过程中true为进行下一步的分析，fale则是每一行分析，所有情况都走完了</returns>
        private bool IdentRows<T>(FrmExcelView frmExcelView, Worksheet worksheet, Dictionary<String, PropertyInfo> typeArr, string titleRowData, ref int i, ref List<T> list)
            where T : new()
        {
            // Tries three cases in order: a "工程名称" row, then a note in the hidden column, then a
            // heading row. Returns false with i and list unchanged when none applies.
            var values = worksheet.Rows[i].ExistingCells;
            // Raw values are joined without trimming. The result serves the project-name test and
            // the emptiness check.
            var rowText = string.Join("", values.Select(p => p.Value));
            if (Regex.IsMatch(rowText, "工程名称：|工程名称:"))
            {
                // The project-name row adds no record. i moves to the next row, then past the
                // tallest merged range reported for it. Example: a 3-row merge gives maxRow 3, so
                // i ends on the block's last row, and the caller's i++ resumes after it. Those
                // block rows are skipped without records.
                i++;
                var maxRow = 1;
                foreach (var range in worksheet.Rows[i].GetMergedRanges())
                {
                    if (range.RowCount > maxRow) maxRow = range.RowCount;
                }
                i += maxRow - 1;
                return true;
            }
            else
            {
                #region //为了兼容附注说明读取

                // A note is checked for "工程" before "续前项", so a note containing both becomes a
                // project record. For "X(Y)", Ident is "X" with the parenthesised part removed,
                // and Ident2 is "Y".
                if (frmExcelView.HiddenIndex != -1)
                {
                    var note = worksheet.Cells[i, frmExcelView.HiddenIndex].Value.TextValue;
                    if (!string.IsNullOrEmpty(note))
                    {
                        if (note.Contains("工程"))
                        {
                            var item = new T();
                            SetValue(typeArr, item, Regex.Replace(note, "\\(.*?\\)", ""), "Ident");
                            SetValue(typeArr, item, Regex.Match(note, "(?<=\\().*?(?=\\))").Value, "Ident2");
                            SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                            SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                            list.Add(item);
                            return true;
                        }
                        if (note.Contains("续前项"))
                        {
                            var item = new T();
                            SetValue(typeArr, item, "续前项", "Ident");
                            SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                            SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                            list.Add(item);
                            return true;
                        }
                    }
                }

                #endregion 为了兼容附注说明读取
                // The row is a heading only when every existing cell is merged, or sits in column
                // 0 or 1, or in the hidden column. Empty rows and rows equal to the header text
                // are excluded. A row that repeats the header, its cells trimmed as the header's
                // are, is skipped without a record, so repeated page headers do not become headings.
                if (values.All(x => x.IsMerged || (x.ColumnIndex == 0 || x.ColumnIndex == 1) || (x.ColumnIndex == frmExcelView.HiddenIndex)))
                {
                    // All over an empty cell set is true, so a row with no existing cells passes
                    // the test above and is rejected only here by its empty text.
                    if (!string.IsNullOrEmpty(rowText))
                    {
                        if (string.Join("", values.Select(p => p.Value.ToString().Trim())) == titleRowData)
                        {
                            //跳过标识的标题行
                            return true;
                        }
                        // Any other qualifying non-empty row becomes a heading record with Ident
                        // "目录".
                        var item = new T();
                        SetValue(typeArr, item, "目录", "Ident");
                        SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                        SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                        list.Add(item);
                        return true;
                    }
                }
                // False leaves it to the caller to decide whether the row becomes a continuation
                // record.
                return false;
            }
        }

        /// <summary>
        /// Builds one T for the active sheet and returns default(T) on cancel or when no sheet is
        /// active. When T has CDataRows, its type must be generic with the row type as its first
        /// argument. That property receives a List of that row type, filled by the reader that
        /// RowIdentShowed selects. Configs, SheetName and FaModel are then set by name, and any
        /// that T lacks are ignored.
        /// </summary>
        public T GetData<T>(string configFile, bool useFaAndOption = true, string defaultFa = null, bool isBanIdent = false) where T : new()
        {
            using FrmExcelView frmExcelView = new FrmExcelView(configFile, useFaAndOption, defaultFa, null, isBanIdent, true, false);
            var dialog = frmExcelView.ShowDialog();
            if (dialog == DialogResult.OK)
            {
                var sheetName = frmExcelView.ActiveSheet?.Name;
                var fa = frmExcelView.FaModel;
                if (sheetName == null) return default(T);
                var item = new T();
                var typeArr = typeof(T).GetProperties().ToDictionary(p => p.Name);
                if (typeArr.ContainsKey("CDataRows"))
                {
                    var property = typeArr["CDataRows"];
                    // Throws IndexOutOfRangeException when CDataRows is not a generic type.
                    var genericType = property.PropertyType.GetGenericArguments()[0];
                    if (frmExcelView.RowIdentShowed)
                        SetValue(typeArr, item, GetExcelRows(frmExcelView, genericType, frmExcelView.ActiveSheet), "CDataRows");
                    else
                        SetValue(typeArr, item, GetExcelRowsOfUnident(frmExcelView, genericType, frmExcelView.ActiveSheet), "CDataRows");
                }
                SetValue(typeArr, item, frmExcelView.GetConfig(), "Configs");
                SetValue(typeArr, item, sheetName, "SheetName");
                SetValue(typeArr, item, fa, "FaModel");
                return item;
            }
            return default(T);
        }

        /// <summary>
        /// Like GetData, but produces one T per visible sheet in Sheets, with FaModel looked up by
        /// sheet name. Returns an empty list, not null, on cancel or when Sheets is null.
        /// </summary>
        public List<T> GetDataList<T>(string configFile, bool useFaAndOption = true, string defaultFa = null, bool isBanIdent = false) where T : new()
        {
            using FrmExcelView frmExcelView = new FrmExcelView(configFile, useFaAndOption, defaultFa, null, isBanIdent, true, true);
            var dialog = frmExcelView.ShowDialog();
            if (dialog == DialogResult.OK)
            {
                if (frmExcelView.Sheets == null) return new List<T>();
                var result = new List<T>();
                var typeArr = typeof(T).GetProperties().ToDictionary(p => p.Name);
                // genericType stays null when T has no CDataRows, and then no rows are read at
                // all.
                Type? genericType = null;
                if (typeArr.ContainsKey("CDataRows"))
                {
                    var property = typeArr["CDataRows"];
                    genericType = property.PropertyType.GetGenericArguments()[0];
                }
                // Fetched once, so every item receives the same configs object.
                var configs = frmExcelView.GetConfig();
                foreach (var sheet in frmExcelView.Sheets)
                {
                    if (!sheet.Visible) continue;
                    var fa = frmExcelView.GetFaModel(sheet.Name);
                    var item = new T();
                    if (genericType != null)
                    {
                        // RowIdentShowed is one flag on the form, so every sheet in the loop is
                        // read by the same reader.
                        if (frmExcelView.RowIdentShowed)
                            SetValue(typeArr, item, GetExcelRows(frmExcelView, genericType, sheet), "CDataRows");
                        else
                            SetValue(typeArr, item, GetExcelRowsOfUnident(frmExcelView, genericType, sheet), "CDataRows");
                    }
                    SetValue(typeArr, item, configs, "Configs");
                    SetValue(typeArr, item, sheet.Name, "SheetName");
                    SetValue(typeArr, item, fa, "FaModel");
                    result.Add(item);
                }
                return result;
            }
            return new List<T>();
        }

        /// <summary>
        /// Runtime-typed twin of GetExcelRows&lt;T&gt; for a row type known only as a Type. It
        /// builds List&lt;t&gt; through MakeGenericType and Activator and adds through the Add
        /// MethodInfo. t needs a public parameterless constructor, or Activator throws. GetValues
        /// resolves column bindings by worksheet.Name, so each sheet uses its own bindings.
        /// </summary>
        private object? GetExcelRows(FrmExcelView frmExcelView, Type t, Worksheet worksheet)
        {
            var typeArr = t.GetProperties().ToDictionary(p => p.Name);
            Type type = typeof(List<>).MakeGenericType(t);
            object? list = Activator.CreateInstance(type);
            var addMethod = type.GetMethod("Add");
            var hiddenIndex = frmExcelView.HiddenIndex;
            for (int i = 0, lastIndex = worksheet.Rows.LastUsedIndex; i <= lastIndex; i++)
            {
                if (worksheet.Cells[i, 0].Value.ToString() != frmExcelView.checkFlag) continue;

                var rowData = worksheet.Cells[i, 1].Value.ToString();
                if (string.IsNullOrEmpty(rowData) || rowData == "标题") continue;
                var item = Activator.CreateInstance(t);
                SetValue(typeArr, item, rowData, "Ident");

                if (hiddenIndex != -1 && rowData.Contains("工程"))
                {
                    var match = Regex.Match(worksheet.Cells[i, hiddenIndex].DisplayText, "(?<=\\().*?(?=\\))");
                    if (match is not null)
                    {
                        SetValue(typeArr, item, match.Value, "Ident2");
                    }
                }
                SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                addMethod?.Invoke(list, new object[] { item });
            }
            return list;
        }

        /// <summary>
        /// Runtime-typed twin of GetExcelRowsOfUnident&lt;T&gt;, with the same header search,
        /// skipping and identSuccess carry-over. It works on the worksheet passed in, not only on
        /// the active sheet.
        /// </summary>
        private object? GetExcelRowsOfUnident(FrmExcelView frmExcelView, Type type, Worksheet worksheet)
        {
            var listType = typeof(List<>).MakeGenericType(type);
            var list = Activator.CreateInstance(listType);
            var addMethod = listType.GetMethod("Add");
            var index = frmExcelView.TitleIdentShowed ? 0 : -1;
            String header;
            do
            {
                index++;
                header = string.Join("", worksheet.Rows[index].ExistingCells.Select(p => p.Value.ToString().Trim()));
            } while (string.IsNullOrEmpty(header) && index < worksheet.Rows.LastUsedIndex);

            int rowIndex = frmExcelView.TitleIdentShowed ? 1 : 0; // 是否有标题行
            bool identSuccess = false;
            var typeArr = type.GetProperties().ToDictionary(p => p.Name);
            for (int i = rowIndex; i < worksheet.Rows.LastUsedIndex + 1; i++)
            {
                if (i <= index) continue;
                //先查对应的规则，识别为哪里的数据。
                var identMatched = false;
                foreach (var item in frmExcelView._excelFaConfig.Idents)
                {
                    if (!item.Value.Matches.Any()) continue;

                    //清单和定额特殊处理，根据规则识别json的正则指定那个项目编码，来判断，如果识别到，直接录入。
                    if (item.Key == "清单" || item.Key == "定额")
                    {
                        string? rbTag = item.Value.Matches.FirstOrDefault(p => p.Value.Use).Key;
                        if (!string.IsNullOrEmpty(rbTag))
                        {
                            // Unlike the generic version, the rule column is resolved from the
                            // models bound to this worksheet's name, so a different sheet in
                            // GetDataList can use a different column.
                            var model = frmExcelView.GetMacthMatchModels(worksheet.Name).Where(t => t.Caption == rbTag).FirstOrDefault();

                            if (model != null)
                            {
                                var itemString = worksheet.Cells[i, model.ColIndex].Value.ToString();
                                var matchString = item.Value.Matches[rbTag].Match;
                                if (Regex.IsMatch(itemString, matchString))
                                {
                                    var entity = Activator.CreateInstance(type);
                                    var listName = item.Key;

                                    SetValue(typeArr, entity, listName, "Ident");
                                    SetValue(typeArr, entity, Guid.NewGuid(), "BmGroup");
                                    SetValue(typeArr, entity, GetValues(worksheet, i, frmExcelView), "Values");
                                    addMethod?.Invoke(list, new object[] { entity });
                                    identMatched = true;
                                    identSuccess = false;
                                    break;
                                }
                            }
                            int before = i;
                            // addMethod and type are passed so that IdentRows can create and add
                            // records without knowing the static row type.
                            if (IdentRows(frmExcelView, worksheet, addMethod, type, typeArr, header, ref i, ref list))
                            {
                                identMatched = true;
                                identSuccess = before != i;
                                break;
                            }

                        }
                    }
                    else //普通非清单定额类的，如清单工料机等，正常判断，必须包含全部项目编码
                    {

                        int before = i;
                        if (IdentRows(frmExcelView, worksheet, addMethod, type, typeArr, header, ref i, ref list))
                        {
                            identMatched = true;
                            identSuccess = before != i;
                            break;
                        }
                    }

                }
                //not ident
                if (!identMatched & identSuccess)
                {
                    if (worksheet.Rows[i].ExistingCells.Any(x => !string.IsNullOrEmpty(x.DisplayText)))
                    {
                        var item = Activator.CreateInstance(type);
                        SetValue(typeArr, item, "续前项", "Ident");
                        SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                        SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                        addMethod?.Invoke(list, new object[] { item });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Same three-step classification as the generic IdentRows. list arrives by ref as object
        /// and is not reassigned here; records are added through addMethod.
        /// </summary>
        private bool IdentRows(FrmExcelView frmExcelView, Worksheet worksheet, System.Reflection.MethodInfo? addMethod, Type type, Dictionary<String, PropertyInfo> typeArr, string titleRowData, ref int i, ref object list)
        {
            var values = worksheet.Rows[i].ExistingCells;
            var rowText = string.Join("", values.Select(p => p.Value));
            // As in the generic version, i moves past the merged block below a project-name row,
            // so the caller sees i changed and sets identSuccess.
            if (Regex.IsMatch(rowText, "工程名称：|工程名称:"))
            {
                i++;
                var maxRow = 1;
                foreach (var range in worksheet.Rows[i].GetMergedRanges())
                {
                    if (range.RowCount > maxRow) maxRow = range.RowCount;
                }
                i += maxRow - 1;
                return true;
            }
            else
            {
                #region //为了兼容附注说明读取
                if (frmExcelView.HiddenIndex != -1)
                {
                    var note = worksheet.Cells[i, frmExcelView.HiddenIndex].Value.TextValue;
                    if (!string.IsNullOrEmpty(note))
                    {
                        if (note.Contains("工程"))
                        {
                            var item = Activator.CreateInstance(type);
                            SetValue(typeArr, item, Regex.Replace(note, "\\(.*?\\)", ""), "Ident");
                            SetValue(typeArr, item, Regex.Match(note, "(?<=\\().*?(?=\\))").Value, "Ident2");
                            SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                            SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                            addMethod?.Invoke(list, new object[] { item });
                            return true;
                        }
                        if (note.Contains("续前项"))
                        {
                            var item = Activator.CreateInstance(type);
                            SetValue(typeArr, item, "续前项", "Ident");
                            SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                            SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                            addMethod?.Invoke(list, new object[] { item });
                            return true;
                        }
                    }
                }
                #endregion 为了兼容附注说明读取

                // An empty cell set also passes this test, and the empty-text check below then
                // rejects the row.
                if (values.All(x => x.IsMerged || (x.ColumnIndex == 0 || x.ColumnIndex == 1) || (x.ColumnIndex == frmExcelView.HiddenIndex)))
                {
                    if (!string.IsNullOrEmpty(rowText))
                    {
                        if (string.Join("", values.Select(p => p.Value.ToString().Trim())) == titleRowData)
                        {
                            //跳过标识的标题行
                            return true;
                        }
                        var item = Activator.CreateInstance(type);
                        SetValue(typeArr, item, "目录", "Ident");
                        SetValue(typeArr, item, Guid.NewGuid(), "BmGroup");
                        SetValue(typeArr, item, GetValues(worksheet, i, frmExcelView), "Values");
                        addMethod?.Invoke(list, new object[] { item });
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
