using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaZa.ImportExcelHelpersV2.Tests
{
    public class Row
    {
        public string Ident { get; set; }
        public string Ident2 { get; set; }
        public Guid BmGroup { get; set; }
        public Dictionary<string, string> Values { get; set; }
    }

    public class Sheet
    {
        public List<Row> CDataRows { get; set; }
        public ExcelFaConfigHelper Configs { get; set; }
        public string SheetName { get; set; }
        public FaItem FaModel { get; set; }
    }

    internal static class Helpers
    {
        public static readonly string Scheme = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scheme.xml");

        /// <summary>
        /// Idents of the sample sheet's rows, in order, as the rules classify them.
        /// </summary>
        public static readonly string[] Classified = { "续前项", "清单", "定额", "目录", "X工程" };

        /// <summary>
        /// Writes a workbook with one sample sheet per name; a name starting with "隐藏" is a hidden sheet,
        /// one starting with "空" a blank one.
        /// </summary>
        public static string MakeWorkbook(string fileName, params string[] sheetNames)
        {
            var book = fileName.EndsWith(".xls") ? new HSSFWorkbook() : (IWorkbook)new XSSFWorkbook();
            string[][] rows =
            {
                new[] { "分部分项工程量清单" },
                new[] { "序号", "项目编码", "项目名称", "计量单位", "工程量" },
                new[] { "工程名称：某工程" },
                new[] { "标段：一" },
                new[] { "", "", "续前内容" },
                new[] { "1", "010101001001", "平整场地", "m2", "100" },
                new[] { "", "1-1", "人工平整", "100m2", "1" },
                new[] { "土方工程" },
                new[] { "2", "", "挖土方", "m3", "50", "X工程(A1)" },
            };
            foreach (var name in sheetNames)
            {
                var sheet = book.CreateSheet(name);
                if (name.StartsWith("空")) continue;
                for (int r = 0; r < rows.Length; r++)
                {
                    var row = sheet.CreateRow(r);
                    for (int c = 0; c < rows[r].Length; c++)
                        if (rows[r][c] != "") row.CreateCell(c).SetCellValue(rows[r][c]);
                }
                sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, 4));
                sheet.SetColumnHidden(5, true);
                if (name.StartsWith("隐藏")) book.SetSheetHidden(book.GetSheetIndex(sheet), SheetState.Hidden);
            }
            (book as XSSFWorkbook)?.GetStylesSource().EnsureThemesTable();
            var path = Path.Combine(Path.GetTempPath(), fileName);
            using (var stream = File.Create(path)) book.Write(stream);
            return path;
        }

        /// <summary>
        /// Makes the workbook's theme part (named xl/theme/theme1.xml, as Excel names it) XML that
        /// is not well-formed.
        /// </summary>
        public static void BreakTheme(string path)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                foreach (var name in new[] { "xl/_rels/workbook.xml.rels", "[Content_Types].xml", "xl/theme/theme-1.xml" })
                {
                    var entry = zip.GetEntry(name);
                    string text;
                    using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
                    entry.Delete();
                    using (var writer = new StreamWriter(zip.CreateEntry(name.Replace("theme-1", "theme1")).Open()))
                        writer.Write(name.Contains("theme") ? "<a:theme" : text.Replace("theme-1.xml", "theme1.xml"));
                }
            }
        }

        /// <summary>
        /// Runs the call while a timer answers the dialogs it opens: each step is retried until it
        /// finds its dialog and returns true. After 20 seconds a second timer cancels every open dialog,
        /// also one that a step's own click opened.
        /// </summary>
        public static T Answer<T>(Func<T> call, params Func<bool>[] steps)
        {
            var pending = new Queue<Func<bool>>(steps);
            using (var timer = new Timer { Interval = 100 })
            using (var timeout = new Timer { Interval = 20000 })
            {
                timer.Tick += (sender, e) =>
                {
                    timer.Stop();
                    if (pending.Count > 0 && pending.Peek()()) pending.Dequeue();
                    timer.Start();
                };
                timeout.Tick += (sender, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.DialogResult = DialogResult.Cancel;
                };
                timer.Start();
                timeout.Start();
                var result = call();
                Assert.Empty(pending);
                return result;
            }
        }

        /// <summary>
        /// Types the file's folder, then its path, into the open-file dialog's name box, pressing Open after each.
        /// </summary>
        public static Func<bool> ChooseFile(string path)
        {
            return () =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Open");
                if (dialog == null) return false;
                var name = Controls(dialog).OfType<ComboBox>().Last(box => box.GetType() == typeof(ComboBox));
                var open = Controls(dialog).OfType<Button>().First(button => button.Text == "Open");
                // Mono's dialog refuses every file while the folder it remembers is gone, so go to the file's folder first.
                foreach (var text in new[] { Path.GetDirectoryName(path), path })
                {
                    name.Text = text;
                    open.PerformClick();
                }
                return true;
            };
        }

        /// <summary>
        /// Acts on the import dialog once its workbook is shown.
        /// </summary>
        public static Func<bool> InView(Action<FrmExcelView, List<Control>> act)
        {
            return () =>
            {
                var view = Application.OpenForms.OfType<FrmExcelView>().FirstOrDefault(form => form.Visible && form.ActiveSheet != null);
                if (view == null) return false;
                act(view, Controls(view));
                return true;
            };
        }

        public static List<Control> Controls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child))).ToList();
        }
    }
}
