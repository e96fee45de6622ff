// Stand-in for the commercial DevExpress.Spreadsheet library: the workbook, read from .xls and
// .xlsx files through NPOI into a plain in-memory model.
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace DevExpress.Spreadsheet
{
    /// <summary>
    /// This stub has only Xls and Xlsx, while DevExpress's DocumentFormat also has other formats,
    /// such as Csv.
    /// </summary>
    public enum DocumentFormat
    {
        Xls,
        Xlsx
    }

    public class SpreadsheetInvalidFormatExceptionEventArgs : EventArgs
    {
        public SpreadsheetInvalidFormatExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public interface IWorkbook : IDisposable
    {
        WorksheetCollection Worksheets { get; }
        event EventHandler<SpreadsheetInvalidFormatExceptionEventArgs> InvalidFormatException;
        bool LoadDocument(string fileName, DocumentFormat format);
    }

    public class WorksheetCollection : List<Worksheet>
    {
        public Worksheet this[string name] => Find(sheet => sheet.Name == name);
    }

    public class Workbook : IWorkbook
    {
        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

        public event EventHandler<SpreadsheetInvalidFormatExceptionEventArgs> InvalidFormatException;

        /// <summary>
        /// Replaces the sheets with those of the file. A file that NPOI can't read raises
        /// InvalidFormatException and gives false.
        /// </summary>
        public bool LoadDocument(string fileName, DocumentFormat format)
        {
            try
            {
                NPOI.SS.UserModel.IWorkbook book;
                using (var stream = File.OpenRead(fileName))
                {
                    book = format == DocumentFormat.Xls ? new HSSFWorkbook(stream) : (NPOI.SS.UserModel.IWorkbook)new XSSFWorkbook(stream);
                }
                var formatter = new DataFormatter { UseCachedValuesForFormulaCells = true };
                var evaluator = book.GetCreationHelper().CreateFormulaEvaluator();
                Worksheets.Clear();
                for (int i = 0; i < book.NumberOfSheets; i++)
                {
                    var visible = !book.IsSheetHidden(i) && !book.IsSheetVeryHidden(i);
                    Worksheets.Add(new Worksheet(book.GetSheetAt(i), visible, formatter, evaluator));
                }
                return true;
            }
            catch (Exception exception)
            {
                InvalidFormatException?.Invoke(this, new SpreadsheetInvalidFormatExceptionEventArgs(exception));
                return false;
            }
        }

        public void Dispose()
        {
            Worksheets.Clear();
        }
    }
}
