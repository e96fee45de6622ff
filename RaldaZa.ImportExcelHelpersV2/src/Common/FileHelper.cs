/*
 * Tells an .xls path by its extension alone, ignoring case, so "a.XLS" matches but "a.xlsx"
 * doesn't.
 */
using System;
using System.IO;

namespace RaldaZa.ImportExcelHelpersV2.Common
{
    public static class FileHelper
    {
        /// <summary>
        /// 是否是xls文件（扩展名不区分大小写）
        /// </summary>
        public static bool IsXlsFile(string path)
        {
            return string.Equals(Path.GetExtension(path), ".xls", StringComparison.OrdinalIgnoreCase);
        }
    }
}
