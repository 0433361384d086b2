/*
 * Keeps a named list of name/number pairs and looks up either side by the other. Lookups return ""
 * or 0 when nothing matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Test.Base
{
    // 項目名と数値のアイテム
    public class NameValueItem
    {
        public string Name { get; set; }
        public int Value { get; set; }

        public NameValueItem(string name, int value)
        {
            this.Name = name;
            this.Value = value;
        }
    }

    // 項目名と数値の変換テーブル
    public class NameValueTable
    {
        public string TableName { get; private set; }

        public List<NameValueItem> ItemList { get; private set; }

        public NameValueTable(string tableName = "table")
        {
            this.TableName = tableName;
            this.ItemList = new List<NameValueItem>();
        }

        /// <summary>
        /// Duplicates are not checked here, but GetName and GetValue rely on there being at most
        /// one match.
        /// </summary>
        public void AddItem(string name, int value)
        {
            this.ItemList.Add(new NameValueItem(name, value));
        }

        public string GetName(int value)
        {
            var ret = "";
            // SingleOrDefault throws InvalidOperationException when two items share this value.
            var item = ItemList.Where(d => d.Value == value).SingleOrDefault();
            if (item != null)
            {
                ret = item.Name;
            }
            return ret;
        }

        public int GetValue(string name)
        {
            var ret = 0;
            // Likewise, two items with this name make the lookup throw, and an unknown name gives
            // 0.
            var item = ItemList.Where(d => d.Name == name).SingleOrDefault();
            if (item != null)
            {
                ret = item.Value;
            }
            return ret;
        }
    }
}
