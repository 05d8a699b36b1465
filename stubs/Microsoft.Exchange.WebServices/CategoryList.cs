// Stand-in for the master category list types (Microsoft.Exchange.UserConfiguration): the list of
// categories that Outlook keeps as XML in a mailbox's "CategoryList" user configuration:
//   <categories xmlns="CategoryList.xsd" ...><category name="..." color="7" guid="{...}" .../></categories>
// where color is the preset colour's number (-1 none, 0 red ... 24 dark maroon). Attributes the list
// does not model are kept as they were.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Exchange.UserConfiguration
{
    public enum CategoryColor
    {
        None = -1, Red, Orange, Peach, Yellow, Green, Teal, Olive, Blue, Purple, Maroon, Steel, DarkSteel, Gray, DarkGray, Black,
        DarkRed, DarkOrange, DarkPeach, DarkYellow, DarkGreen, DarkTeal, DarkOlive, DarkBlue, DarkPurple, DarkMaroon
    }

    public class Category
    {
        public string Name { get; set; }
        public CategoryColor Color { get; set; }
        public Guid Id { get; set; }
        internal XElement Element { get; set; }
    }

    public class MasterCategoryList
    {
        static readonly XNamespace ns = "CategoryList.xsd";
        XDocument document;

        public List<Category> Categories { get; } = new List<Category>();

        public static MasterCategoryList Load(StreamReader reader)
        {
            var list = new MasterCategoryList { document = XDocument.Load(reader) };
            foreach (var element in list.document.Root.Elements(ns + "category"))
            {
                Guid.TryParse((string)element.Attribute("guid"), out var id);
                list.Categories.Add(new Category { Name = (string)element.Attribute("name"), Color = (CategoryColor)((int?)element.Attribute("color") ?? -1), Id = id, Element = element });
            }
            return list;
        }

        public void Save(StreamWriter writer)
        {
            document.Root.Elements(ns + "category").Remove();
            foreach (var category in Categories)
            {
                var element = category.Element ?? new XElement(ns + "category", new XAttribute("keyboardShortcut", 0));
                element.SetAttributeValue("name", category.Name);
                element.SetAttributeValue("color", (int)category.Color);
                element.SetAttributeValue("guid", category.Id.ToString("B").ToUpperInvariant());
                document.Root.Add(element);
            }
            document.Save(writer);
            writer.Flush();
        }
    }
}
