// Stand-in for the commercial DevExpress.Spreadsheet library: a worksheet and its cell, row and
// column collections, kept in memory.
using System.Collections.Generic;
using System.Linq;
using NPOI.SS.UserModel;

namespace DevExpress.Spreadsheet
{
    public class Worksheet
    {
        /// <summary>
        /// Existing cells by row, then by column.
        /// </summary>
        internal readonly SortedDictionary<int, SortedDictionary<int, Cell>> cells = new SortedDictionary<int, SortedDictionary<int, Cell>>();
        internal readonly Dictionary<int, Column> columns = new Dictionary<int, Column>();
        internal readonly List<CellRange> mergedRanges = new List<CellRange>();

        internal Worksheet(ISheet sheet, bool visible, DataFormatter formatter, IFormulaEvaluator evaluator)
        {
            Name = sheet.SheetName;
            Visible = visible;
            Cells = new CellCollection(this);
            Rows = new RowCollection(this);
            Columns = new ColumnCollection(this);
            // This stub reads only values and their displayed text from the file, not fonts,
            // fills, borders or alignment, whereas DevExpress loads a cell's formatting with the
            // document.
            foreach (IRow row in sheet)
            {
                foreach (var source in row)
                {
                    var type = source.CellType == CellType.Formula ? source.CachedFormulaResultType : source.CellType;
                    var cell = Cells[source.RowIndex, source.ColumnIndex];
                    cell.Value = new CellValue(type == CellType.Numeric ? source.NumericCellValue
                        : type == CellType.String ? source.StringCellValue
                        : type == CellType.Boolean ? source.BooleanCellValue : (object)null);
                    cell.displayText = formatter.FormatCellValue(source, evaluator);
                }
            }
            foreach (var region in sheet.MergedRegions)
            {
                mergedRanges.Add(new CellRange(this, region.FirstRow, region.FirstColumn, region.LastRow - region.FirstRow + 1, region.LastColumn - region.FirstColumn + 1));
            }
            for (int i = 0; i <= Columns.LastUsedIndex; i++)
            {
                Columns[i].Width = sheet.IsColumnHidden(i) ? 0 : sheet.GetColumnWidth(i);
            }
        }

        public string Name { get; }
        public bool Visible { get; }
        public CellCollection Cells { get; }
        public RowCollection Rows { get; }
        public ColumnCollection Columns { get; }
        /// <summary>
        /// Starts empty: this stub does not load validations saved in the file, unlike DevExpress,
        /// which reads them with the document.
        /// </summary>
        public DataValidationCollection DataValidations { get; } = new DataValidationCollection();

        internal Cell FindCell(int row, int column)
        {
            return cells.TryGetValue(row, out var rowCells) && rowCells.TryGetValue(column, out var cell) ? cell : null;
        }

        internal void Attach(Cell cell)
        {
            if (!cells.TryGetValue(cell.RowIndex, out var rowCells))
            {
                cells[cell.RowIndex] = rowCells = new SortedDictionary<int, Cell>();
            }
            rowCells[cell.ColumnIndex] = cell;
        }

        /// <summary>
        /// Inserts one row or column before index; cells, merges, validations and columns move.
        /// </summary>
        internal void Insert(bool rows, int index)
        {
            var all = cells.Values.SelectMany(rowCells => rowCells.Values).ToList();
            var allColumns = columns.Values.ToList();
            cells.Clear();
            columns.Clear();
            foreach (var range in all.Concat(mergedRanges).Concat(DataValidations.Select(v => v.Range)).Concat(allColumns))
            {
                range.Shift(rows, index);
            }
            all.ForEach(Attach);
            allColumns.ForEach(column => columns[column.LeftColumnIndex] = column);
        }
    }

    public class CellCollection
    {
        private readonly Worksheet _sheet;

        internal CellCollection(Worksheet sheet)
        {
            _sheet = sheet;
        }

        /// <summary>
        /// The existing cell, or an empty one that joins the sheet once something is set on it.
        /// </summary>
        public Cell this[int row, int column] => _sheet.FindCell(row, column) ?? new Cell(_sheet, row, column);

        /// <summary>
        /// A cell by its A1 address.
        /// </summary>
        public Cell this[string address]
        {
            get
            {
                return this[int.Parse(address.Substring(address.TakeWhile(char.IsLetter).Count())) - 1, ColumnCollection.IndexOf(address)];
            }
        }
    }

    public class RowCollection
    {
        private readonly Worksheet _sheet;

        internal RowCollection(Worksheet sheet)
        {
            _sheet = sheet;
        }

        public Row this[int index] => new Row(_sheet, index);

        public int LastUsedIndex => _sheet.cells.Count == 0 ? -1 : _sheet.cells.Keys.Last();

        public void Insert(int index)
        {
            _sheet.Insert(true, index);
        }
    }

    public class ColumnCollection
    {
        private readonly Worksheet _sheet;

        internal ColumnCollection(Worksheet sheet)
        {
            _sheet = sheet;
        }

        public Column this[int index] => _sheet.columns.TryGetValue(index, out var column) ? column : _sheet.columns[index] = new Column(_sheet, index);

        /// <summary>
        /// A column by its letters or by a cell address in it, such as "AB" or "A1".
        /// </summary>
        public Column this[string name] => this[IndexOf(name)];

        public int LastUsedIndex => _sheet.cells.Count == 0 ? -1 : _sheet.cells.Values.Max(row => row.Keys.Last());

        public void Insert(int index)
        {
            _sheet.Insert(false, index);
        }

        internal static int IndexOf(string address)
        {
            return address.ToUpperInvariant().TakeWhile(char.IsLetter).Aggregate(0, (index, letter) => index * 26 + letter - 'A' + 1) - 1;
        }
    }
}
