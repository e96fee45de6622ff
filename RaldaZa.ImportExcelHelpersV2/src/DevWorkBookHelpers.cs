/*
 * Wraps a DevExpress workbook so Excel files can be loaded and sheets can be marked up with data
 * validations and column styling. LoadFile sends files that FileHelper.IsXlsFile accepts straight
 * to an Xls load and sends every other file to an xlsx load. If that xlsx load returns false,
 * SpecialLoadXlsx copies the file into a temporary folder, patches its styles and theme parts
 * inside the zip with SharpZipLib, and loads the patched copy instead. The validation and style
 * methods write list or custom validations, captions, fills and borders onto a given worksheet.
 * The Workbook created in the constructor is shared by all members and released by Dispose.
 */
using ICSharpCode.SharpZipLib.Zip;
using RaldaZa.ImportExcelHelpersV2.Common;
using DevExpress.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace RaldaZa.ImportExcelHelpersV2
{
    class DevWorkBookHelpers : IDisposable
    {
        public DevExpress.Spreadsheet.IWorkbook Workbook { get; set; }
        public DevWorkBookHelpers()
        {
            Workbook = new DevExpress.Spreadsheet.Workbook();
        }

        public Worksheet GetSheet(string name)
        {
            if (Workbook == null) return null;
            return Workbook.Worksheets[name];

        }

        public bool LoadFile(string filename)
        {
            bool isLoaded = false;
            // Xls files get a single attempt with no repair fallback; only the xlsx path retries
            // through SpecialLoadXlsx.
            if (FileHelper.IsXlsFile(filename))
                isLoaded = Workbook.LoadDocument(filename, DocumentFormat.Xls);
            else
            {
                isLoaded = LoadXlsxFile(filename);
                
            }
            return isLoaded;
        }

        private bool LoadXlsxFile(string filename)
        {
            bool isLoaded = true;
            try
            {
                // The handler is detached for the first attempt, so an InvalidFormatException
                // raised here shows no message box. The finally block reattaches it even if
                // LoadDocument throws, so the repair retry and later loads report through the box.
                // Removing a handler that was never attached does nothing, so repeated calls keep
                // at most one subscription.
                Workbook.InvalidFormatException -= Workbook_InvalidFormatException;
                isLoaded = Workbook.LoadDocument(filename, DocumentFormat.Xlsx);
            }
            finally
            {
                Workbook.InvalidFormatException += Workbook_InvalidFormatException;
            }
           
            // Only a false return reaches the repair path; an exception from LoadDocument
            // propagates out of this method and skips it.
            if (!isLoaded)
            {
                isLoaded = SpecialLoadXlsx(filename);
            }
            return isLoaded;

        }

        private void Workbook_InvalidFormatException(object sender, SpreadsheetInvalidFormatExceptionEventArgs e)
        {
            // Shows the exception message in a modal box for any load made while subscribed, which
            // means after the first xlsx attempt has completed.
            MessageBox.Show(e.Exception.Message);
        }


        public IEnumerable<string> GetSheetNames()
        {
            // The names are copied into a new list, so the caller's sequence does not follow later
            // changes to the sheet collection.
            var ret = new List<string>();
            foreach (var item in Workbook.Worksheets)
            {
                ret.Add(item.Name);
            }
            return ret;
        }


        public void SetRowValidations(Worksheet scSheet, dynamic idents, string checkFlag, bool showTitle = true, bool isBanIdent = false)
        {
            // Builds the list source for column B from three fixed entries followed by every key
            // of idents; keys X and Y give "目录,标题,续前项,X,Y". Because idents is dynamic, any object
            // with an enumerable Keys works, and one without Keys fails at runtime with a binder
            // exception.
            string firstall = "目录,标题,续前项";
            foreach (var item in idents.Keys)
            {
                firstall += string.Format(",{0}", item);
            }
             


            DataValidationCollection dvc = scSheet.DataValidations;

            if(!isBanIdent) dvc.Add(scSheet.Columns["B"], DataValidationType.List, firstall);

            // Column A receives a custom validation whose formula is whatever checkFlag holds.
            dvc.Add(scSheet.Columns["A"], DataValidationType.Custom, checkFlag);
            if (showTitle)
            {
                // Each header cell gets a custom validation whose formula is its literal caption
                // text and a thin light-grey right border, the same treatment SetColumnHeadStyle
                // applies.
                dvc.Add(scSheet.Cells["A1"], DataValidationType.Custom, "选择");
                scSheet.Cells["A1"].Borders.RightBorder.LineStyle = BorderLineStyle.Thin;
                scSheet.Cells["A1"].Borders.RightBorder.Color = Color.LightGray;
                dvc.Add(scSheet.Cells["B1"], DataValidationType.Custom, "标识");
                scSheet.Cells["B1"].Borders.RightBorder.LineStyle = BorderLineStyle.Thin;
                scSheet.Cells["B1"].Borders.RightBorder.Color = Color.LightGray;
            }
        }
        /// <summary>
        /// 设置列的筛选和第一行的下拉
        /// </summary>
        public void SetHeadValidations(Worksheet scSheet, List<MatchModel> macthMatchModels, bool ConsiderRowIdent = false)
        {
            // Each caption is prefixed with a comma and the first comma is stripped afterwards, so
            // captions Name and Age give "Name,Age". An empty list leaves the source as "" and
            // still adds validations.
            string firstall = "";
            foreach (var item in macthMatchModels)
                firstall += string.Format(",{0}", item.Caption);

            if (firstall.Length > 0) firstall = firstall.Substring(1);

            DataValidationCollection dvc = scSheet.DataValidations;
            // Every merged range in the first row gets one validation covering the whole block.
            // The ConsiderRowIdent skip below does not apply here, so merged ranges in columns A
            // or B still receive the list.
            foreach (var item in scSheet.Rows[0].GetMergedRanges())
            {
                dvc.Add(item, DataValidationType.List, firstall);
            }

            foreach (var item in scSheet.Rows[0].ExistingCells)
            {
                // With ConsiderRowIdent set, unmerged cells in columns A and B are skipped, which
                // are the columns SetRowValidations uses.
                if (ConsiderRowIdent && (item.ColumnIndex == 0 || item.ColumnIndex == 1))
                    continue;
                // Merged cells are skipped here because the loop above has already covered their
                // ranges.
                if (!item.IsMerged)
                    dvc.Add(item, DataValidationType.List, firstall);
            }
        }

        public void SetColumnStyle(Column column, int columnWidth)
        {
            column.Width = columnWidth;
            column.Style.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
            column.Style.Alignment.Vertical = SpreadsheetVerticalAlignment.Center;
        }

        public void SetColumnStyle(Worksheet worksheet, string range, string value, int columnWidth, bool showTitle = true)
        {
            // The same range string serves as a column key here and as a cell reference inside
            // SetColumnHeadStyle.
            SetColumnStyle(worksheet.Columns[range], columnWidth);

            if (showTitle)
            {
                SetColumnHeadStyle(worksheet, range, value);
            }
        }

        public void SetColumnHeadStyle(Worksheet worksheet, string range, string value)
        {
            // Writes the caption, adds a custom validation whose formula is the caption itself,
            // and applies a bisque fill with a light-grey right border.
            worksheet.Cells[range].Value = value;
            worksheet.DataValidations.Add(worksheet.Cells[range], DataValidationType.Custom, value);
            worksheet.Cells[range].FillColor = Color.Bisque;
            worksheet.Cells[range].Borders.RightBorder.LineStyle = BorderLineStyle.Thin;
            worksheet.Cells[range].Borders.RightBorder.Color = Color.LightGray;
        }

        /// <summary>
        /// Returns the first column, scanning row 0 from index 0 through LastUsedIndex+1, whose
        /// width is 0. Only if none has width 0 does it return the first column of width 1, and it
        /// returns -1 if neither exists. A width-1 column that comes earlier loses to any width-0
        /// column.
        /// </summary>
        public int GetColumnHiddenIndex(Worksheet sheet, Action<int> waitAction)
        {
            int count = 0;
            for (int i = 0; i <= sheet.Columns.LastUsedIndex+1; ++i)// try  to find hidden column
            {
                // waitAction receives a running progress count. With LastUsedIndex 4, the first
                // pass reports 0 to 5, the step below reports 4, and the second pass reports 4 to
                // 9.
                if (waitAction != null) waitAction(count++);
                if (sheet.Cells[0, i].ColumnWidth == 0) //try  to find hiddenColumn
                {
                    return i;
                }
            }
            if (waitAction != null) {
                waitAction(sheet.Columns.LastUsedIndex );
                count = sheet.Columns.LastUsedIndex;
            }

            for (int i = 0; i <= sheet.Columns.LastUsedIndex + 1; ++i)// try  to find hidden column
            {
                if (waitAction != null) waitAction(count++);
                if (sheet.Cells[0, i].ColumnWidth == 1) //try  to find hiddenColumn
                {
                    return i;
                }
            }
            return -1;
        }

        public void Dispose()
        {
            // The null-conditional allows Dispose even after Workbook has been set to null.
            Workbook?.Dispose();
        }


        /// <summary>
        /// 主要更新style.xml文件，这个里面的cellStyleXfs属性
        /// 1、创建临时目录TempalteFile
        /// 2、把需要转换的文件复制一份并解压Zip
        /// 3、加载解压的style.xml文件判断是否需要修复，如果需要则直接用压缩工具更新掉style.xml文件，如果不需要则不修改
        /// 4、加载已经修复的Excel文件
        /// 5、删除临时文件
        /// </summary>
        private bool SpecialLoadXlsx(string filePath)
        {
            // CreateTemplateDir returns a fixed folder that it has emptied, so anything left there
            // from before is gone.
            string tempDir = CreateTemplateDir();
            bool ret = false;
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                string templateFile = Path.Combine(tempDir, fileName + ".xlsx");
                // templateFile is only read to extract styles.xml, while templateTargetFile
                // receives the patched entries and is the one that gets loaded.
                string templateTargetFile = Path.Combine(tempDir, fileName + "1.xlsx");//最后输出给DevExpress的文档，
                File.Copy(filePath, templateFile);//拷贝一个临时的
                File.Copy(filePath, templateTargetFile);//拷贝一个临时的
                string tempStyleXml = Path.Combine(tempDir, "styles.xml");
                CopyFileToTemplate(templateFile, tempStyleXml, "xl/styles.xml"); //解压style.xml到临时目录，并判断是否需要进行更新重新压缩
                // The styles entry is replaced only when IsNeedRepairStyleXml has just inserted a
                // cellStyleXfs and saved the result into tempStyleXml.
                if (IsNeedRepairStyleXml(tempStyleXml))//判断是否需要更新style.xml
                {
                    RepairStyleXml(templateTargetFile, tempStyleXml, "xl/styles.xml");//直接用压缩工具更新style.xml到临时的文件中
                }
                // The theme entry is replaced with the embedded resource every time, whether or
                // not the styles part needed a repair.
                string themeTemp = GetReLoadThemeXmlPath(tempDir);//从resource中读取theme1.xml文件
                RepairStyleXml(templateTargetFile, themeTemp, "xl/theme/theme1.xml");//更新themxml
                ret = Workbook.LoadDocument(templateTargetFile, DocumentFormat.Xlsx);
            }
            finally
            {
                // The temporary folder is deleted even when an exception escapes, after
                // LoadDocument has returned.
                Directory.Delete(tempDir, true);
            }
            return ret;
        }

        private string GetReLoadThemeXmlPath(string tempDir)
        {
            // If this resource name is not found, stream is null and no file is written, but the
            // path is still returned.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RaldaZa.ImportExcelHelpersV2.theme1.xml");
            var tempFilePath = Path.Combine(tempDir, "theme1.xml");
            if (stream != null)
            {
                // The resource is parsed and saved again as XML rather than copied byte for byte.
                var doc = XElement.Load(stream);
                if (doc != null) doc.Save(tempFilePath);
                stream.Close();
            }
            return tempFilePath;
        }

        /// <summary>
        /// 创建临时的TempalteFile目录
        /// </summary>
        /// <returns></returns>
        private string CreateTemplateDir()
        {
            // The folder sits under the application's base directory and is deleted recursively
            // before being recreated, so each call starts with an empty folder.
            var tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TempalteFile");
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }
            Directory.CreateDirectory(tempDir);
            return tempDir;
        }
        /// <summary>
        /// 复制Zip文件中的某个路径文件内容到指定的文件中
        /// </summary>
        /// <param name="tempFileName"></param>
        /// <param name="tempXmlFile"></param>
        /// <param name="entryPath"></param>
        private void CopyFileToTemplate(string tempFileName, string tempXmlFile, string entryPath)
        {
            // If the entry is absent nothing is written, and IsNeedRepairStyleXml then finds no
            // file and reports that no repair is needed.
            using (ZipFile zipFile = new ZipFile(tempFileName))
            {
                var zipEntry = zipFile.GetEntry(entryPath);//style.xml
                if (zipEntry != null)
                {
                    using (FileStream streamWriter = new FileStream(tempXmlFile, FileMode.Create))
                    {
                        using (Stream inputStream = zipFile.GetInputStream(zipEntry))
                        {
                            // Copies in 16 KB chunks and throws a plain Exception once more bytes
                            // come out than the entry's declared size. The check is skipped when
                            // that size is not positive.
                            byte[] buffer = new byte[16384];
                            int readCount;
                            int totalRead = 0;
                            long availableDataSize = zipEntry.Size;
                            while ((readCount = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                streamWriter.Write(buffer, 0, readCount);
                                totalRead += readCount;
                                if (availableDataSize > 0L && totalRead > availableDataSize)
                                {
                                    throw new Exception("Invalid password");
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 判断是否需要更新style.xml
        /// </summary>
        /// <param name="tempXmlFile"></param>
        /// <returns></returns>
        private bool IsNeedRepairStyleXml(string tempXmlFile)
        {
            // A repair is reported only when cellStyleXfs is missing entirely; an existing one,
            // even an empty one, leaves the file untouched and returns false, as does a file with
            // no styleSheet element.
            if (File.Exists(tempXmlFile))
            {
                var doc = new XmlDocument();
                // Without a resolver, DTDs and external entities referenced by the file are not
                // fetched during Load.
                doc.XmlResolver = null;
                doc.Load(tempXmlFile);
                // GetElementsByTagName matches the qualified name, so only unprefixed element
                // names are found.
                var elements = doc.GetElementsByTagName("cellStyleXfs");
                var cellXfsElements = doc.GetElementsByTagName("cellXfs");
                if (elements == null || elements.Count == 0)
                {
                    var styleSheets = doc.GetElementsByTagName("styleSheet");
                    if (styleSheets == null || styleSheets.Count == 0)
                        return false;
                    var parent = doc.CreateElement("cellStyleXfs", styleSheets[0].NamespaceURI);
                    // The count of 1 matches the single xf appended below.
                    parent.SetAttribute("count", "1");
                    // The new cellStyleXfs goes in front of cellXfs, the order the styles part
                    // expects. This runs when cellStyleXfs is missing; if cellXfs is absent too,
                    // the node is InsertBefore'd against a null reference and lands at the end of
                    // styleSheet. The new elements take styleSheet's namespace.
                    styleSheets[0].InsertBefore(parent, cellXfsElements[0]);

                    // The xf points at format 0 and at the first font, fill, border and cell style
                    // entries, with vertical centre alignment.
                    var child = doc.CreateElement("xf", styleSheets[0].NamespaceURI);
                    child.SetAttribute("numFmtId", "0");//numFmtId="0"
                    child.SetAttribute("fontId", "0");
                    child.SetAttribute("fillId", "0");
                    child.SetAttribute("borderId", "0");
                    child.SetAttribute("xfId", "0");
                    parent.AppendChild(child);

                    var alignment = doc.CreateElement("alignment", styleSheets[0].NamespaceURI);
                    alignment.SetAttribute("vertical", "center");
                    child.AppendChild(alignment);

                    // The result is saved back to the same temporary path that SpecialLoadXlsx
                    // later adds into the zip.
                    doc.Save(tempXmlFile);
                    return true;
                }

            }
            return false;
        }
        /// <summary>
        /// 判断是否需要更新Theme文件
        /// </summary>
        /// <param name="tempXmlFile"></param>
        /// <returns></returns>
        private bool IsNeedRepairThemeXml(string filePath, string tempXmlFile)
        {
            // Walks every node and sets pos="0" on each element named gs whose pos is missing or
            // empty. It returns whether any element changed, and it saves the file even when
            // nothing changed.
            bool ret = false;
            if (File.Exists(tempXmlFile))
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(tempXmlFile);
                Action<XmlNode> action = null;
                // The delegate is declared as null first so that the lambda can call itself
                // recursively.
                action = (node) =>
                {
                    if (node == null) return;
                    for (int i = node.ChildNodes.Count - 1; i >= 0; i--)
                    {
                        XmlNode item = node.ChildNodes[i];
                        if (item is XmlElement xmlitem)
                        {
                            if (xmlitem.Name == "gs")
                            {
                                var posvalue = xmlitem.GetAttribute("pos");
                                if (string.IsNullOrEmpty(posvalue))
                                {
                                    xmlitem.SetAttribute("pos", "0");
                                    ret = true;
                                }
                            }
                        }
                        // Recursion descends into every child, not only elements. Children are
                        // visited last to first.
                        action(item);
                    }
                };
                action(doc);
                doc.Save(tempXmlFile);
            }
            return ret;
        }
        /// <summary>
        /// 用压缩更新Style.xml文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="tempXmlFile"></param>
        /// <param name="entryPath"></param>
        private void RepairStyleXml(string filePath, string tempXmlFile, string entryPath)
        {
            // Used for both the styles and the theme parts. If the entry is missing, the archive
            // is left unchanged and the new file is not added. Otherwise the removal is committed
            // in its own update session before the replacement is added under the same path and
            // committed.
            using (ZipFile zipFile = new ZipFile(filePath))
            {
                var zipEntry = zipFile.GetEntry(entryPath);//style.xml
                if (zipEntry != null)
                {
                    zipFile.BeginUpdate();
                    zipFile.Delete(entryPath);

                    zipFile.CommitUpdate();


                    zipFile.BeginUpdate();
                    zipFile.Add(tempXmlFile, entryPath);

                    zipFile.CommitUpdate();
                }
            }
        }
    }
}
