/*
 * Parses an XML file in the constructor and hands its root element to the derived Load, which
 * fills the lazily created Items.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace RaldaZa.ImportExcelHelpersV2.Common
{
    /// <summary>
    /// Xml配置文件的基类：构造时读取文件，并把根节点交给Load
    /// </summary>
    public abstract class XmlConfigHelper<T>
    {
        private List<T> _items;
        /// <summary>
        /// Load读取的条目
        /// </summary>
        public List<T> Items => _items ?? (_items = new List<T>());

        /// <param name="path">Xml文件路径</param>
        protected XmlConfigHelper(string path)
        {
            // Load runs before a derived constructor's body, so Load can't rely on values that
            // body sets.
            Load(XElement.Load(path));
        }

        /// <summary>
        /// 从Xml读取
        /// </summary>
        public abstract void Load(XElement element);
    }
}
