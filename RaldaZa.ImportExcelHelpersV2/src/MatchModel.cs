/*
 * Binds one FaItem field to a sheet column; FrmExcelView.GetMacthMatchModels builds one per field.
 */
namespace RaldaZa.ImportExcelHelpersV2
{
    /// <summary>
    /// 方案字段与Excel列的绑定；ColIndex为-1时未绑定列
    /// </summary>
    public class MatchModel
    {
        public string Name { get; set; }
        public string Caption { get; set; }
        public string ReplaceMatch { get; set; }
        public int ColIndex { get; set; } = -1;
    }
}
