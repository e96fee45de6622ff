/*
 * Arguments other than --confirm are positional: the first is the config passed to GetRowData and
 * the optional second is the workbook. skipConfirm is true unless --confirm appears anywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaldaZa.ImportExcelHelpersV2;

namespace ImportExcel
{
    /// <summary>
    /// Imports a workbook through the dialog and prints each record.
    /// Usage: ImportExcel.exe scheme.xml [workbook] [--confirm]
    /// </summary>
    internal static class Program
    {
        public class Row
        {
            public string Ident { get; set; }
            public string Ident2 { get; set; }
            public Guid BmGroup { get; set; }
            public Dictionary<string, string> Values { get; set; }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            var files = args.Where(arg => arg != "--confirm").ToArray();
            // files[0] must exist, so at least one argument is required; ElementAtOrDefault gives
            // null when no workbook is named.
            var rows = new Entrance().GetRowData<Row>(files[0], fileName: files.ElementAtOrDefault(1), skipConfirm: !args.Contains("--confirm"));
            // A null result is reported as a cancellation.
            if (rows == null)
            {
                Console.WriteLine("Cancelled");
                return;
            }
            foreach (var row in rows)
            {
                Console.WriteLine(row.Ident + "\t" + row.Ident2 + "\t" + string.Join("; ", row.Values.Select(v => v.Key + "=" + v.Value)));
            }
        }
    }
}
