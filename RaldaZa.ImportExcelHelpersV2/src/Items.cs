/*
 * Defines the XML-backed items that the import configuration is built from; each class reads its
 * own attributes, and any nested child elements, in a LoadElement override that XeItem's element
 * constructor calls. FaItem holds a table's caption, sheet names and match text plus a list of
 * FieldItem column mappings that GetMathed searches by Excel column caption. IdentItem groups
 * MatchItem entries by Key, and each MatchItem can carry Ifitem alternatives, also keyed by Key,
 * that may replace its regex pattern. OptionItem, CmbItem and Other store name, value and items
 * strings, with OptionItem also keeping Optionitem sub-entries by Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RaldaZa.ImportExcelHelpersV2.Extension;

namespace RaldaZa.ImportExcelHelpersV2
{
    /// <summary>
    /// Base for items read from an XElement; the element constructor calls the virtual LoadElement,
    /// so a derived override runs before the derived constructor's body.
    /// </summary>
    public class XeItem
    {
        public XeItem()
        {
        }

        public XeItem(XElement element)
        {
            LoadElement(element);
        }

        public virtual void LoadElement(XElement element)
        {
        }
    }
    /// <summary>
    /// 数据导入的Fa
    /// Fa是指财务分析表的时候,习惯性的将表格称为FA表
    /// </summary>
    public class FaItem : XeItem
    {
        /// <summary>
        /// 标题
        /// </summary>
        public string Caption { get; set; }
        /// <summary>
        /// Fa的描述
        /// </summary>
        public string Desc { get; set; }
        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Fa中包含的Sheet名称
        /// </summary>
        public string SheetNames { get; set; }
        /// <summary>
        /// 匹配选中
        /// </summary>
        public string Match { get; set; }

        public FaItem(XElement element) : base(element)
        {
        }

        /// <summary>
        /// 从Xml中加载
        /// </summary>
        /// <param name="element"></param>
        public override void LoadElement(XElement element)
        {
            // Missing attributes become "" through this class's own AttribAsString; note the type
            // is read from the lowercase "type" attribute.
            Caption = AttribAsString(element, "Caption");
            Desc = AttribAsString(element, "Desc");
            Type = AttribAsString(element, "type");
            SheetNames = AttribAsString(element, "SheetNames");
            Match = AttribAsString(element, "Match");
            var fields = element.Element("Fields");
            if (fields != null)
            {
                // Fields keep the document order of the Fields element's children, which decides
                // which field GetMathed returns first.
                foreach (var field in fields.Elements())
                {
                    var fieldItem = new FieldItem(field);
                    Fields.Add(fieldItem);
                }
            }
        }

        /// <summary>
        /// Created on first access, so Fields is never null even when the Fields element is absent.
        /// </summary>
        private List<FieldItem> _fields;
        /// <summary>
        /// 字段
        /// 可通过此集合添加增删字段
        /// </summary>
        public List<FieldItem> Fields => _fields ?? (_fields = new List<FieldItem>());

        /// <summary>
        /// Excel列匹配所属的字段
        /// </summary>
        /// <param name="caption">excel列标题</param>
        public FieldItem GetMathed(string caption)
        {
            // Wraps the caption and each field's comma-separated Match in commas so only whole
            // entries match: with Match "Amount,Qty", caption "Qty" searches ",Amount,Qty," for
            // ",Qty," and hits, while "Q" misses. Spaces count, so "Amount, Qty" does not match
            // "Qty". The first field in list order wins; null means no field.
            var delimitedCaption ="," + caption + ",";
            return Fields.Select(fieldItem => new { fieldItem, delimitedMatch = "," + fieldItem.Match + "," })
                .Where(b => b.delimitedMatch.IndexOf(delimitedCaption) != -1).Select(b => b.fieldItem).FirstOrDefault();
        }

        /// <summary>
        /// Returns "" instead of null when the attribute is absent, so the string properties are
        /// never null after loading.
        /// </summary>
        public string AttribAsString(XElement element,string name)
        {
            var xAttribute = element.Attribute(name);
            if (xAttribute != null) return xAttribute.Value;
            return "";
        }
    }
    /// <summary>
    /// Xml值的配置
    /// 导入时候获取excel的标题
    /// </summary>
    public class IdentItem : XeItem
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Keyed by each child's Key with the default, case-sensitive comparer; a repeated Key
        /// makes Add throw ArgumentException.
        /// </summary>
        private Dictionary<string,MatchItem> _matches;
        /// <summary>
        /// 值的清单集合
        /// </summary>
        public Dictionary<string, MatchItem> Matches => _matches ?? (_matches = new Dictionary<string, MatchItem>());

        /// <summary>
        /// 是否满足OR，默认false
        /// </summary>
        public bool OR { get; set; }

        public IdentItem()
        {
        }

        public IdentItem(XElement element) : base(element)
        {
        }

        /// <summary>
        /// 从Xml读取
        /// </summary>
        /// <param name="element"></param>
        public override void LoadElement(XElement element)
        {
            Name = element.AttribAsString("Name");

            // Reads the OR attribute, passing false as the fallback value.
            OR = element.AttribAs("OR", false);
            // Every child element is treated as a match entry, whatever its element name.
            foreach (var item in element.Elements())
            {
                var matchItem = new MatchItem(item);
                Matches.Add(matchItem.Key, matchItem);
            }

        }
    }

    /// <summary>
    /// Pairs a name with a HiddenCellValue string read from the element's attributes.
    /// </summary>
    public class SpecialOperate : XeItem
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// HiddenCellValue
        /// </summary>
        public string HiddenCellValue { get; set; }

        public SpecialOperate(XElement element) : base(element)
        {
        }

        /// <summary>
        /// 从Xml读取
        /// </summary>
        /// <param name="element"></param>
        public override void LoadElement(XElement element)
        {
            Name = element.AttribAsString("Name");
            HiddenCellValue = element.AttribAsString("HiddenCellValue");
        }
    }
    /// <summary>
    /// One selectable value of an IdentItem: Key identifies it, Match is a regex pattern, and Use
    /// marks the selected entry, set by the helper's SetMatchValue methods.
    /// </summary>
    public class MatchItem : XeItem
    {
        #region 属性
        /// <summary>
        /// 标识
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// 匹配值
        /// </summary>
        public string Match { get; set; }

        /// <summary>
        /// Alternatives keyed by If Key; ReSetIdentMatches copies the one chosen by key into Match.
        /// </summary>
        private Dictionary<string, Ifitem> _Ifes;
        public Dictionary<string, Ifitem> Ifes => _Ifes ?? (_Ifes = new Dictionary<string, Ifitem>());

        /// <summary>
        /// 是否选中
        /// <remarks>是当前环境选中的，非界面上选中的</remarks>
        /// </summary>
        public bool Use { get; set; }
        #endregion
        #region 构造函数
        public MatchItem()
        {
        }

        public MatchItem(XElement element) : base(element)
        {
        }
        #endregion

        /// <summary>
        /// 从XML中读取
        /// </summary>
        public override void LoadElement(XElement element)
        {
            Key = element.AttribAsString("Key");
            Match = element.AttribAsString("Match");
            Use = element.AttribAs("Use", false);
            // Only children named "If" are read; other child elements are ignored.
            var ifes = element.Elements("If");
            if (ifes != null)
            {
                foreach (var ifElement in ifes)
                {
                    Ifitem ifItem = new Ifitem(ifElement);
                    Ifes.Add(ifItem.Key, ifItem);
                }
            }
         
        }
        /// <summary>
        /// Match is a .NET regex searched anywhere in value unless the pattern anchors itself, so
        /// "Qty" matches "Total Qty"; an empty pattern matches every value.
        /// </summary>
        public bool IsMatch(string value)
        {
            return Regex.IsMatch(value, Match);
        }
    }

    /// <summary>
    /// Alternative pattern for a MatchItem: ReSetIdentMatches uses Match when it is non-empty, else
    /// Value.
    /// </summary>
    public class Ifitem : XeItem
    {
        public string Match { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }

        public Ifitem(XElement element) : base(element)
        {
        }

        public override void LoadElement(XElement element)
        {
            Value = element.AttribAsString("Value");
            Key = element.AttribAsString("Key");
            Match = element.AttribAsString("Match");
        }
    }

    /// <summary>
    /// Sub-entry of an OptionItem, holding a Name and a Key.
    /// </summary>
    public class Optionitem : XeItem
    {
        public string Name { get; set; }
        public string Key { get; set; }

        public Optionitem(XElement element) : base(element)
        {
        }

        public override void LoadElement(XElement element)
        {
            Name = element.AttribAsString("Name");
            Key = element.AttribAsString("Key");
        }
    }

    /// <summary>
    /// Maps an Excel column to a field; Match holds comma-separated captions, consumed by
    /// FaItem.GetMathed.
    /// </summary>
    public class FieldItem : XeItem
    {
        /// <summary>
        /// 字段名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 显示标题
        /// </summary>
        public string Caption { get; set; }
        /// <summary>
        /// 匹配
        /// </summary>
        public string Match { get; set; }
        /// <summary>
        /// 匹配标题
        /// 0是取Excel标题，1是取单元格
        /// </summary>
        public string MatchTitle { get; set; }
        /// <summary>
        /// 上方单元格匹配，获取数据时会向上找最近的文本，直到第一行。
        /// 如果找不到匹配的值，则直接返回第一行的值
        /// 条件:文本类型字段；有标题，则根据匹配名称找到 如果有无标题的，则找最后一列
        /// </summary>
        public string AboveCellMatch { get; set; }
        /// <summary>
        /// 替换匹配将进行替换
        /// </summary>
        public string ReplaceMatch { get; set; }

        public FieldItem()
        {
        }

        public FieldItem(XElement element) : base(element)
        {
        }

        public override void LoadElement(XElement element)
        {
            Name = element.AttribAsString("Name");
            Caption = element.AttribAsString("Caption");
            Match = element.AttribAsString("Match");
            MatchTitle = element.AttribAsString("MatchTitle");
            AboveCellMatch = element.AttribAsString("AboveCellMatch");
            ReplaceMatch = element.AttribAsString("ReplaceMatch");
        }
    }

    /// <summary>
    /// 选项
    /// </summary>
    public class OptionItem : XeItem
    {
        /// <summary>
        /// 设置或获取选项名称
        /// </summary>
        public string Name { get; set; }


        /// <summary>
        /// Keyed by each child's Name, case-sensitively; a repeated Name makes Add throw
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, Optionitem> _optionitems;
        public Dictionary<string, Optionitem> Optionitems => _optionitems ?? (_optionitems = new Dictionary<string, Optionitem>());

        /// <summary>
        /// 选项可以存储多个条目，通过‘|’符号分割
        /// </summary>
        public string Items { get; set; }

        /// <summary>
        /// 设置或获取选项的值
        /// </summary>
        public object Value { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// 可以关联多个,名称之间以','分割
        /// </summary>
        public string IdentNames { get; set; }

        public bool IsNotVisible { get; set; }

        public OptionItem()
        {
        }

        public OptionItem(XElement element) : base(element)
        {
        }

        public override void LoadElement(XElement element)
        {
            Name= element.AttribAsString("Name");
            // Value starts as the string from the lowercase "value" attribute;
            // SetOptionValueByName may later put any object here.
            Value = element.AttribAsString("value");
            Items = element.AttribAsString("items");
            Type = element.AttribAsString("type");
            IdentNames = element.AttribAsString("IdentNames");
            IsNotVisible = element.AttribAs("IsNotVisible", false);
            // Every child element becomes an Optionitem, whatever its element name.
            foreach (var item in element.Elements())
            {
                var optionitem = new Optionitem(item);
                Optionitems.Add(optionitem.Name, optionitem);
            }
        }
    }



    /// <summary>
    /// Named entry with a '|'-style items string and a value, read from lowercase "value" and
    /// "items" attributes.
    /// </summary>
    public class CmbItem : XeItem
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string Items { get; set; }
        /// <summary>
        /// 选项的值
        /// </summary>
        public object Value { get; set; }

        public CmbItem()
        {
        }

        public CmbItem(XElement element) : base(element)
        {
        }

        public override void LoadElement(XElement element)
        {
            Name = element.AttribAsString("Name");
            // Stored as a string at load time even though the property accepts any object.
            Value = element.AttribAsString("value");
            Items = element.AttribAsString("items");
        }
    }

    /// <summary>
    /// Same name, value and items shape as CmbItem, kept in its own dictionary by the helper.
    /// </summary>
    public class Other : XeItem
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string Items { get; set; }

        /// <summary>
        /// 选项的值
        /// </summary>
        public object Value { get; set; }

        public Other()
        {
        }

        public Other(XElement element) : base(element)
        {
        }

        public override void LoadElement(XElement element)
        {

            Name = element.AttribAsString("Name");
            // Like CmbItem, the value is loaded as a string from the lowercase "value" attribute.
            Value = element.AttribAsString("value");
            Items = element.AttribAsString("items");
        }
    }
}
