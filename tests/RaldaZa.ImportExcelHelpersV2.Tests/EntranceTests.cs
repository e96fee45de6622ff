/*
 * Runs Entrance's import calls on workbooks written by MakeWorkbook and checks the Ident each
 * sample row is given. Calls that pass a fileName and leave skipConfirm alone run directly. Calls
 * that open a file dialog or the FrmExcelView run inside Answer, whose steps wait for that dialog
 * and then click through it. In each sample sheet the title, header, project-name and section rows
 * yield no output row, so five rows come back.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static RaldaZa.ImportExcelHelpersV2.Tests.Helpers;

namespace RaldaZa.ImportExcelHelpersV2.Tests
{
    public class EntranceTests
    {
        [Fact]
        public void GetRowDataClassifiesRowsByTheSchemeRules()
        {
            var entrance = new Entrance();
            // Passing fileName means no file dialog is shown, and the sheet's name is kept in
            // SheetName.
            var rows = entrance.GetRowData<Row>(Scheme, fileName: MakeWorkbook("auto.xlsx", "清单"));

            Assert.Equal(Classified, rows.Select(row => row.Ident));
            // Ident2 comes from the hidden sixth cell "X工程(A1)" and keeps only the bracketed part.
            Assert.Equal("A1", rows[4].Ident2);
            Assert.Equal("010101001001", rows[1].Values["Code"]);
            Assert.Equal("平整场地", rows[1].Values["Name"]);
            // The cell holds "m2", but the expected Unit is "m".
            Assert.Equal("m", rows[1].Values["Unit"]);
            Assert.Equal("清单", entrance.SheetName);
            // A sheet whose name starts with "空" has no cells, so it gives an empty list, not
            // null.
            Assert.Empty(entrance.GetRowData<Row>(Scheme, fileName: MakeWorkbook("blank.xlsx", "空白")));
        }

        [Fact]
        public void GetRowDataWithConfirmTakesTheTaggedRows()
        {
            var path = MakeWorkbook("confirm.xlsx", "清单");
            var rows = Answer(() => new Entrance().GetRowData<Row>(Scheme, fileName: path, skipConfirm: false), InView((view, controls) =>
            {
                // Ticking 行标识 adds a selection column at grid column 0, headed 选择. The grid is
                // indexed [column, row], and grid rows 5 and 8 are the coded row and the X工程 row.
                controls.OfType<CheckBox>().Single(box => box.Text == "行标识").Checked = true;
                var grid = controls.OfType<DataGridView>().Single();
                Assert.Equal("选择", grid[0, 0].Value);
                grid[0, 5].Value = view.checkFlag;
                grid[1, 5].Value = "清单";
                grid[1, 6].Value = "定额";
                grid[0, 8].Value = view.checkFlag;
                grid[1, 8].Value = "X工程";
                controls.OfType<Button>().Single(button => button.Text == "确定").PerformClick();
            }));

            // Only the rows marked with checkFlag come back, with their typed idents. Row 6 was
            // typed 定额 but not marked, so it is left out.
            Assert.Equal(new[] { "清单", "X工程" }, rows.Select(row => row.Ident));
            Assert.Equal("010101001001", rows[0].Values["Code"]);
            Assert.Equal("A1", rows[1].Ident2);
        }

        [Fact]
        public void TitleRowAndOptionChoiceChangeTheBindingAndRules()
        {
            var path = MakeWorkbook("title.xlsx", "清单");
            var rows = Answer(() => new Entrance().GetRowData<Row>(Scheme, fileName: path, skipConfirm: false), InView((view, controls) =>
            {
                // Ticking 标题行 puts the header text into grid row 0 as combo cells, which choose
                // the column binding.
                controls.OfType<CheckBox>().Single(box => box.Text == "标题行").Checked = true;
                var grid = controls.OfType<DataGridView>().Single();
                Assert.Equal("项目编码", grid[1, 0].Value);
                Assert.IsType<DataGridViewComboBoxCell>(grid[1, 0]);
                controls.OfType<ComboBox>().Single(box => box.Items.Contains("2008规范")).SelectedItem = "2008规范";
                controls.OfType<Button>().Single(button => button.Text == "确定").PerformClick();
            }));

            // Under 2008规范 a code needs nine digits, so the twelve-digit 010101001001 no longer
            // counts as 清单 and becomes 续前项.
            Assert.Equal(new[] { "续前项", "续前项", "定额", "目录", "X工程" }, rows.Select(row => row.Ident));
            Assert.Equal("010101001001", rows[1].Values["Code"]);
        }

        [Fact]
        public void GetRowDataHideFormShowsTheSharedDialogOverItsParent()
        {
            var path = MakeWorkbook("hidden.xlsx", "清单");
            using (var parent = new Form())
            {
                // No Answer wraps this call, so it must finish without waiting on a dialog. The
                // out name is the given path.
                var rows = new Entrance().GetRowDataHideForm<Row>(parent, out var newFileName, Scheme, fileName: path);

                Assert.Equal(path, newFileName);
                Assert.Equal(Classified, rows.Select(row => row.Ident));
            }
        }

        [Fact]
        public void GetDataAndGetDataListFillTheContainers()
        {
            // The four sheets are a normal sheet, a hidden one, 措施 and a blank one.
            var path = MakeWorkbook("list.xlsx", "清单一", "隐藏", "措施", "空白");

            var single = Answer(() => new Entrance().GetData<Sheet>(Scheme), ChooseFile(path));
            Assert.Equal("清单一", single.SheetName);
            Assert.Equal("分部分项", single.FaModel.Caption);
            Assert.NotNull(single.Configs);
            Assert.Equal(Classified, single.CDataRows.Select(row => row.Ident));

            var list = Answer(() => new Entrance().GetDataList<Sheet>(Scheme), ChooseFile(path));
            // The hidden sheet is skipped. The blank sheet is kept, with no rows.
            Assert.Equal(new[] { "清单一", "措施", "空白" }, list.Select(sheet => sheet.SheetName));
            Assert.Equal(new[] { "分部分项", "措施项目" }, list.Take(2).Select(sheet => sheet.FaModel.Caption));
            Assert.Empty(list[2].CDataRows);
            // All sheets from one call share a single config object.
            Assert.Same(list[0].Configs, list[1].Configs);
            // The 措施 sheet's Fa binds no 项目编码 column, so its coded rows are not 清单 or 定额.
            Assert.Equal(new[] { "续前项", "续前项", "续前项", "目录", "X工程" }, list[1].CDataRows.Select(row => row.Ident));
        }

        [Fact]
        public void CancellingTheFileDialogGivesNoData()
        {
            var result = Answer(() => new Entrance().GetData<Sheet>(Scheme), () =>
            {
                // This step returns false until the "Open" dialog exists. Cancelling it makes
                // GetData return null.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Open");
                dialog?.Controls.OfType<Button>().First(button => button.Text == "Cancel").PerformClick();
                return dialog != null;
            });
            Assert.Null(result);
        }

        [Fact]
        public void XlsAndXlsxWithABrokenThemeBothImport()
        {
            // A ".xls" name makes MakeWorkbook write an HSSF workbook.
            var xls = MakeWorkbook("book.xls", "清单");
            Assert.Equal(Classified, new Entrance().GetRowData<Row>(Scheme, fileName: xls).Select(row => row.Ident));

            var broken = MakeWorkbook("broken.xlsx", "清单");
            // BreakTheme leaves the theme part as XML that is not well-formed, and the rows must
            // still import the same.
            BreakTheme(broken);
            Assert.Equal(Classified, new Entrance().GetRowData<Row>(Scheme, fileName: broken).Select(row => row.Ident));
        }
    }
}
