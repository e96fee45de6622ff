/*
 * Holds an import configuration read from XML: a list of FaItem table definitions plus
 * case-insensitive dictionaries of identification sets, special operations, options, combo items
 * and other entries. Load fills these from the child elements of the given root, and a duplicate
 * name within any one dictionary makes Dictionary.Add throw. Identification sets are grouped per
 * FaCaption into IdentsList, and ChangeIdentFa must run to make one of them the active Idents set
 * that the match lookup, set and get methods work on. Options are read and written by name, with
 * case ignored. A shared static instance is built lazily from a stored path or rebuilt by
 * GetExcelFaConfigHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RaldaZa.ImportExcelHelpersV2.Common;
using RaldaZa.ImportExcelHelpersV2.Extension;

// ReSharper disable once CheckNamespace
namespace RaldaZa.ImportExcelHelpersV2
{
    /// <summary>
    /// 导入的帮助类
    /// </summary>
    public class ExcelFaConfigHelper : XmlConfigHelper<FaItem>
    {
        /// <summary>
        /// Maps each idents element's FaCaption, which may list several captions separated by ';',
        /// to that element's identification set; null until Load meets an idents element.
        /// </summary>
        private Dictionary<string, Dictionary<string, IdentItem>> IdentsList;
        #region Xml节点对应的字典及获取
        /// <summary>
        /// Active identification set; Load never fills it, so it stays empty until ChangeIdentFa
        /// points it at one of the sets in IdentsList.
        /// </summary>
        private Dictionary<string, IdentItem> _idents;
        /// <summary>
        /// 条件集合
        /// </summary>
        public Dictionary<string, IdentItem> Idents => _idents ?? (_idents = new Dictionary<string, IdentItem>(StringComparer.OrdinalIgnoreCase));
        private Dictionary<string, SpecialOperate> _specialOperates;
        public Dictionary<string, SpecialOperate> SpecialOperates => _specialOperates ?? (_specialOperates = new Dictionary<string, SpecialOperate>(StringComparer.OrdinalIgnoreCase));
        private Dictionary<string, OptionItem> _options;
        /// <summary>
        ///  选项集合
        /// </summary>
        public Dictionary<string, OptionItem> Options => _options ?? (_options = new Dictionary<string, OptionItem>(StringComparer.OrdinalIgnoreCase));

        private Dictionary<string, CmbItem> _cmbitems;
        /// <summary>
        /// 值集合
        /// </summary>
        public Dictionary<string, CmbItem> Cmbitems => _cmbitems ?? (_cmbitems = new Dictionary<string, CmbItem>(StringComparer.OrdinalIgnoreCase));

        private Dictionary<string, Other> _others;
        /// <summary>
        /// 其它集合
        /// </summary>
        public Dictionary<string, Other> Others => _others ?? (_others = new Dictionary<string, Other>(StringComparer.OrdinalIgnoreCase));
        #endregion

        #region 构造函数
        /// <param name="path">Xml文件路径</param>
        public ExcelFaConfigHelper(string path) : base(path) {
        }
        #endregion
        #region 查询方法
        /// <summary>
        /// 查找某选项
        /// </summary>
        private OptionItem FindOption(string name)
        {
            // Null or empty names give null without a lookup; other names match case-insensitively
            // because Options uses OrdinalIgnoreCase.
            if (!string.IsNullOrEmpty(name))
            {
                OptionItem optionItem;
                if (Options.TryGetValue(name, out optionItem))
                {
                    return optionItem;
                }
            }
            return null;
        }

        /// <summary>
        /// 查找某选项是否存在
        /// </summary>
        public bool ExistOption(string name)
        {
            return FindOption(name) != null;
        }

        /// <summary>
        /// 查找某条件
        /// </summary>
        private IdentItem FindIdent(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                IdentItem identItem;
                if (Idents.TryGetValue(name, out identItem))
                {
                    return identItem;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every ident whose key contains name as a case-sensitive substring, so "Col"
        /// finds both "Col1" and "MyCol"; an empty list means no hit, while null means name was
        /// null or empty.
        /// </summary>
        private List<IdentItem> FindIdents(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                List<IdentItem> r = new List<IdentItem>();
                foreach (var ident in Idents)
                {
                    if (ident.Key.Contains(name))
                        r.Add(ident.Value);
                }
                return r;
            }
            return null;
        }
        /// <summary>
        /// 查找某条件某匹配
        /// </summary>
        /// <param name="name">条件名称</param>
        /// <param name="matchName">匹配名称</param>
        private MatchItem FindIdent(string name, string matchName)
        {
            IdentItem identItem = FindIdent(name);
            if (identItem != null)
            {
                MatchItem matchItem;
                // Matches keeps the default comparer, so matchName is compared case-sensitively
                // even though the ident name is not.
                if (identItem.Matches.TryGetValue(matchName, out matchItem))
                {
                    return matchItem;
                }
            }
            return null;
        }
        #endregion

        #region Set方法
        /// <summary>
        /// Rewrites each match's regex from its If entry for Key, using that entry's Match or, when
        /// that is empty, its Value; any match that has If entries must have one for Key, or the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public void ReSetIdentMatches(string Key)
        {
            if (Idents == null||string.IsNullOrEmpty(Key)) return;
            foreach (var i in Idents)
            {
                if (i.Value.Matches.Count==0) continue;
                foreach (var key in i.Value.Matches)
                {
                    if (key.Value.Ifes.Count==0) continue;
                    key.Value.Match = string.IsNullOrEmpty(key.Value.Ifes[Key].Match) ? key.Value.Ifes[Key].Value: key.Value.Ifes[Key].Match;
                }
            }
        }
        /// <summary>
        /// 根据选项设置值
        /// </summary>
        public void SetOptionValueByName(string name, object value)
        {
            OptionItem optionItem = FindOption(name);
            // An unknown name creates the option, so later calls to GetOptionValueByName and
            // ExistOption find it.
            if (optionItem == null)//没找到,新添加
            {
                optionItem = new OptionItem();
                optionItem.Name = name;
                Options.Add(name, optionItem);
            }
            optionItem.Value = value;
        }
        /// <summary>
        /// 根据条件设置选中的匹配选项
        /// </summary>
        /// <param name="lx">条件名称</param>
        /// <param name="matchName">匹配名称</param>
        public void SetMatchValue(string lx, string matchName)
        {
            IdentItem identItem = FindIdent(lx);
            MatchItem matchItem;
            if (identItem != null)
            {
                // Clears every match of the ident first so at most one stays selected; if
                // matchName is not found, all of them end up unselected.
                foreach (var key in identItem.Matches)
                {
                    key.Value.Use = false;
                }
            }
            matchItem = FindIdent(lx, matchName);
            if (matchItem != null)
            {
                matchItem.Use = true;
            }
        }
        /// <summary>
        /// Like SetMatchValue, but applies to every ident whose name contains lx, and selects only
        /// the match whose key equals matchName case-sensitively.
        /// </summary>
        public void SetMatchValues(string lx, string matchName)
        {
            List<IdentItem> identItems = FindIdents(lx);
            if (identItems != null)
            {
                foreach (var identItem in identItems)
                {
                    foreach (var key in identItem.Matches)
                    {
                        key.Value.Use = key.Key.Equals(matchName);
                    }
                }
            }
        }

        /// <summary>
        /// 根据条件查找某匹配是否选中
        /// </summary>
        /// <param name="lx">条件名称</param>
        /// <param name="matchName">匹配名称</param>
        public bool GetMatchValue(string lx, string matchName)
        {
            MatchItem matchItem = FindIdent(lx, matchName);
            if (matchItem != null)
            {
                return matchItem.Use;
            }
            // Also false when the ident or the match does not exist, so a missing entry reads as
            // unselected.
            return false;
        }
        #endregion
        #region Get方法
        /// <summary>
        /// 根据选项名称查找选项的值
        /// </summary>
        public T GetOptionValueByName<T>(string name)
        {
            OptionItem optionItem = FindOption(name);
            if (optionItem != null)
            {
                // A null value becomes "" before ToOrDefault; a missing option returns default(T)
                // without any conversion.
                string str = optionItem.Value == null ? "" : optionItem.Value.ToString();
                return str.ToOrDefault<T>();
            }
            return default(T);
        }

        /// <summary>
        /// 获取选项的集合。该选项存储多条目的信息
        /// </summary>
        public List<T> GetOptionItemsByName<T>(string name)
        {
            OptionItem optionItem = FindOption(name);
            if (optionItem != null)
            {
                string str = optionItem.Items ?? "";
                // Splits on '|', so "a|b|c" gives three converted entries and "a||b" passes an
                // empty middle segment to ToOrDefault; an empty Items gives an empty list.
                return str.Length == 0 ? new List<T>() : str.Split('|').Select(item => item.ToOrDefault<T>()).ToList();
            }
            return new List<T>();
        }
        #endregion

        /// <summary>
        /// 从Xml读取
        /// </summary>
        public override void Load(XElement element)
        {
            // Sections are read independently and each is optional; an absent section leaves its
            // collection as it was.
            if (element == null) throw new ArgumentNullException("element");
            var fas = element.Element("fas");
            if (fas != null)
            {
                foreach (var fa in fas.Elements())
                {
                    Items.Add(new FaItem(fa));
                }
            }
            //节点
            var idents= element.Elements("idents");
            if (idents !=null)
            {
                foreach (var ident in idents)
                {
                    string faCaption = ident.AttribAsString("FaCaption");
                    Dictionary<string, IdentItem> cIdents = new Dictionary<string, IdentItem>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in  ident.Elements())
                    {
                        var identItem = new IdentItem(item);
                        cIdents.Add(identItem.Name, identItem);
                    }
                    // IdentsList is created only when at least one idents element exists, which
                    // ChangeIdentFa relies on to return early.
                    if (IdentsList == null) IdentsList= new Dictionary<string,Dictionary<string,IdentItem>>();
                    // Two idents elements with the same FaCaption make Add throw
                    // ArgumentException; this key comparison is case-sensitive.
                    IdentsList.Add(faCaption,cIdents);
                }
            }
            var specialOperates = element.Element("SpecialOperates");
            if (specialOperates != null)
            {
                foreach (var item in specialOperates.Elements())
                {
                    var specialOperatesItem = new SpecialOperate(item);
                    SpecialOperates.Add(specialOperatesItem.Name, specialOperatesItem);
                }
            }
            var options = element.Element("options");
            if (options != null)
            {
                foreach (var option in options.Elements())
                {
                    var optionItem = new OptionItem(option);
                    Options.Add(optionItem.Name, optionItem);
                }
            }

            var cmbitems = element.Element("cmbitems");
            if (cmbitems != null)
            {
                foreach (var cmbitem in cmbitems.Elements())
                {
                    var cmbItem = new CmbItem(cmbitem);
                    Cmbitems.Add(cmbItem.Name, cmbItem);
                }
            }

            var others = element.Element("others");
            if (others != null)
            {
                foreach (var other in others.Elements())
                {
                    var otherItem = new Other(other);
                    Others.Add(otherItem.Name, otherItem);
                }
            }
        }

        /// <summary>
        /// Selects the identification set for the given table caption: a key like "A;B" is chosen
        /// for fa "B", with case-sensitive exact parts.
        /// </summary>
        public void ChangeIdentFa(string fa)
        {
            // With a single set already made active nothing can change; on the first call with a
            // single set, Idents is still empty, so the loop below still runs.
            if (IdentsList == null || (IdentsList.Count == 1 && Idents.Any())) return;
            _idents = null;
            foreach (var identsItem in IdentsList)
            {
                if (identsItem.Key.Split(';').Contains(fa))
                {
                    _idents = identsItem.Value;
                    break;
                }
            }
            // When no key lists fa, or the chosen set is empty, the first set the dictionary
            // enumerates becomes active.
            if (_idents == null || !Idents.Any())
                _idents = IdentsList.Values.First();
        }

        /// <summary>
        /// 根据选定的Caption查找Sheet
        /// </summary>
        public FaItem GetMatchOrDefaultFaItem(string caption)
        {
            // For caption "Sheet1-Income", an item whose Match is "Income" is returned; items with
            // an empty Match are never chosen, and with no items at all the result is null.
            if (string.IsNullOrEmpty(caption)) return Items.FirstOrDefault();
            var matchFa = Items.Find(item => !string.IsNullOrEmpty(item.Match) && caption.Contains(item.Match));
            return matchFa ?? Items.FirstOrDefault();
        }

        #region 静态变量
        static ExcelFaConfigHelper _excelFaConfigHelper;
        /// <summary>
        /// Path used by GclImportConfig; null until GetExcelFaConfigHelper stores one.
        /// </summary>
        static string _xmlPath;

        /// <summary>
        /// 在构造的时候读取配置文件，一般都不需要Load方法，可通过此属性直接获取对象
        /// </summary>
        public static ExcelFaConfigHelper GclImportConfig => _excelFaConfigHelper ?? (_excelFaConfigHelper = new ExcelFaConfigHelper(_xmlPath));

        /// <summary>
        /// 返回单例对象
        /// </summary>
        public static ExcelFaConfigHelper GetExcelFaConfigHelper(string xmlPath)
        {
            // Each call builds a fresh instance and replaces the shared one, so option and match
            // state set on the previous instance is no longer seen through GclImportConfig.
            _xmlPath = xmlPath;
            _excelFaConfigHelper = new ExcelFaConfigHelper(_xmlPath);
            return GclImportConfig;
        }
        #endregion
    }
}
