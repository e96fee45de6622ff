// Stand-in for the commercial DevExpress.Spreadsheet library: ranges, cells, rows, columns, cell
// values, the formats set on them, and data validations.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DevExpress.Spreadsheet
{
    public enum BorderLineStyle
    {
        None,
        Thin
    }

    public enum SpreadsheetHorizontalAlignment
    {
        General,
        Center
    }

    public enum SpreadsheetVerticalAlignment
    {
        Bottom,
        Center
    }

    public enum DataValidationType
    {
        List,
        Custom
    }

    public class CellRange
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;

        internal CellRange(Worksheet worksheet, int topRowIndex, int leftColumnIndex, int rowCount, int columnCount)
        {
            Worksheet = worksheet;
            TopRowIndex = topRowIndex;
            LeftColumnIndex = leftColumnIndex;
            RowCount = rowCount;
            ColumnCount = columnCount;
        }

        public Worksheet Worksheet { get; }
        public int TopRowIndex { get; private set; }
        public int LeftColumnIndex { get; private set; }
        public int RowCount { get; private set; }
        public int ColumnCount { get; private set; }

        public bool IsIntersecting(CellRange other)
        {
            return other.TopRowIndex < TopRowIndex + RowCount && TopRowIndex < other.TopRowIndex + other.RowCount
                && other.LeftColumnIndex < LeftColumnIndex + ColumnCount && LeftColumnIndex < other.LeftColumnIndex + other.ColumnCount;
        }

        /// <summary>
        /// The merged ranges of the sheet that overlap this range.
        /// </summary>
        public IList<CellRange> GetMergedRanges()
        {
            return Worksheet.mergedRanges.Where(IsIntersecting).ToList();
        }

        /// <summary>
        /// Follows the insertion of a row or column before index: a range below or right of it
        /// moves, a range across it grows, and a whole row or column keeps its span.
        /// </summary>
        internal void Shift(bool rows, int index)
        {
            if (rows && RowCount < MaxRows)
            {
                if (TopRowIndex >= index) TopRowIndex++;
                else if (TopRowIndex + RowCount > index) RowCount++;
            }
            else if (!rows && ColumnCount < MaxColumns)
            {
                if (LeftColumnIndex >= index) LeftColumnIndex++;
                else if (LeftColumnIndex + ColumnCount > index) ColumnCount++;
            }
        }
    }

    public class Cell : CellRange
    {
        private CellValue _value = CellValue.Empty;
        private Color _fillColor;
        private readonly Borders _borders = new Borders();
        /// <summary>
        /// The text as the file shows it; null once the value is set here.
        /// </summary>
        internal string displayText;

        internal Cell(Worksheet worksheet, int row, int column) : base(worksheet, row, column, 1, 1)
        {
        }

        public int RowIndex => TopRowIndex;
        public int ColumnIndex => LeftColumnIndex;

        public CellValue Value
        {
            get => _value;
            set
            {
                _value = value ?? CellValue.Empty;
                displayText = null;
                Worksheet.Attach(this);
            }
        }

        public string DisplayText => displayText ?? _value.ToString();

        public Color FillColor
        {
            get => _fillColor;
            set
            {
                _fillColor = value;
                Worksheet.Attach(this);
            }
        }

        public Borders Borders
        {
            get
            {
                Worksheet.Attach(this);
                return _borders;
            }
        }

        public double ColumnWidth => Worksheet.Columns[ColumnIndex].Width;

        public bool IsMerged => GetMergedRanges().Any();
    }

    public class Row : CellRange
    {
        internal Row(Worksheet worksheet, int index) : base(worksheet, index, 0, 1, MaxColumns)
        {
        }

        public IEnumerable<Cell> ExistingCells => Worksheet.cells.TryGetValue(TopRowIndex, out var cells) ? cells.Values.ToList() : new List<Cell>();
    }

    public class Column : CellRange
    {
        internal Column(Worksheet worksheet, int index) : base(worksheet, 0, index, MaxRows, 1)
        {
        }

        /// <summary>
        /// In 1/256 of a character, as in the file; 0 for a hidden column.
        /// </summary>
        public double Width { get; set; } = 2048;
        public Style Style { get; } = new Style();
    }

    public class CellValue
    {
        public static readonly CellValue Empty = new CellValue(null);
        private readonly object _value;

        public CellValue(object value)
        {
            _value = value;
        }

        /// <summary>
        /// The text of a text value, else null.
        /// </summary>
        public string TextValue => _value as string;

        public override string ToString()
        {
            return Convert.ToString(_value);
        }

        public static implicit operator CellValue(string value)
        {
            return new CellValue(value);
        }
    }

    public class Borders
    {
        public Border RightBorder { get; } = new Border();
    }

    public class Border
    {
        public BorderLineStyle LineStyle { get; set; }
        public Color Color { get; set; }
    }

    public class Style
    {
        public Alignment Alignment { get; } = new Alignment();
    }

    public class Alignment
    {
        public SpreadsheetHorizontalAlignment Horizontal { get; set; }
        public SpreadsheetVerticalAlignment Vertical { get; set; }
    }

    public class DataValidation
    {
        internal DataValidation(CellRange range, DataValidationType validationType, string criteria)
        {
            Range = range;
            ValidationType = validationType;
            Criteria = criteria;
        }

        public CellRange Range { get; }
        public DataValidationType ValidationType { get; }
        /// <summary>
        /// The comma-separated items of a List validation, or the formula of a Custom one.
        /// </summary>
        public string Criteria { get; }
    }

    public class DataValidationCollection : List<DataValidation>
    {
        /// <summary>
        /// Keeps a copy of the range, which moves with inserted rows and columns.
        /// </summary>
        public DataValidation Add(CellRange range, DataValidationType validationType, string criteria)
        {
            var validation = new DataValidation(new CellRange(range.Worksheet, range.TopRowIndex, range.LeftColumnIndex, range.RowCount, range.ColumnCount), validationType, criteria);
            Add(validation);
            return validation;
        }
    }
}
