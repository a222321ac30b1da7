// Stand-in for the elios.Persist XML archiver, which no registry here serves. It has only what
// MacroTrader calls: PersistAttribute and XmlArchive.Write/Read. Each public property is an element
// named by its Persist name (or its own name), Ignore skips it, a list holds one ChildName element per
// item. An object reached a second time is written as a reference to its first element (id/ref) and
// read back as that same instance. Values use the invariant culture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace elios.Persist
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PersistAttribute : Attribute
    {
        public string Name { get; }
        public bool Ignore { get; set; }
        public string ChildName { get; set; }

        public PersistAttribute(string name)
        {
            Name = name;
        }
    }

    public class XmlArchive
    {
        private readonly Type _type;

        public XmlArchive(Type type)
        {
            _type = type;
        }

        public void Write(string file, object obj, string rootName)
        {
            XElement root = new XElement(rootName);
            WriteMembers(root, obj, new Dictionary<object, int>(ReferenceEqualityComparer.Instance));
            // Entitized line breaks and kept whitespace let every string read back exactly.
            using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
                root.Save(writer);
        }

        /// <summary>
        /// Throws when the file is missing or is not an archive of this type.
        /// </summary>
        public object Read(string file)
        {
            return ReadValue(XDocument.Load(file, LoadOptions.PreserveWhitespace).Root, _type, null, new Dictionary<string, object>());
        }

        private static IEnumerable<(PropertyInfo property, PersistAttribute persist)> GetMembers(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => (p, p.GetCustomAttribute<PersistAttribute>()))
                .Where(m => m.Item2 == null || !m.Item2.Ignore);
        }

        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }

        private static Type GetItemType(Type type)
        {
            return type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
        }

        private static void WriteMembers(XElement element, object obj, Dictionary<object, int> ids)
        {
            foreach (var (property, persist) in GetMembers(obj.GetType()))
            {
                XElement child = new XElement(persist?.Name ?? property.Name);
                WriteValue(child, property.PropertyType, property.GetValue(obj), persist?.ChildName, ids);
                element.Add(child);
            }
        }

        private static void WriteValue(XElement element, Type type, object value, string childName, Dictionary<object, int> ids)
        {
            if (value == null)
                element.SetAttributeValue("null", "true");
            else if (value is DateTime dt)
                element.Value = dt.ToString("o", CultureInfo.InvariantCulture);
            else if (IsSimple(type))
                element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            else if (value is IList list)
            {
                foreach (object item in list)
                {
                    XElement child = new XElement(childName ?? "Item");
                    WriteValue(child, GetItemType(type), item, null, ids);
                    element.Add(child);
                }
            }
            else if (ids.TryGetValue(value, out int id))
                element.SetAttributeValue("ref", id);
            else
            {
                ids[value] = ids.Count + 1;
                element.SetAttributeValue("id", ids[value]);
                WriteMembers(element, value, ids);
            }
        }

        /// <summary>
        /// A list already held by a property without a setter is filled in place.
        /// </summary>
        private static object ReadValue(XElement element, Type type, object current, Dictionary<string, object> ids)
        {
            if ((string)element.Attribute("null") == "true")
                return null;
            if (type == typeof(DateTime))
                return DateTime.Parse(element.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type.IsEnum)
                return Enum.Parse(type, element.Value);
            if (IsSimple(type))
                return Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
            if (typeof(IList).IsAssignableFrom(type))
            {
                List<object> items = element.Elements().Select(e => ReadValue(e, GetItemType(type), null, ids)).ToList();
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                IList list = (IList)(current ?? Activator.CreateInstance(type));
                list.Clear();
                foreach (object item in items) list.Add(item);
                return list;
            }
            string sRef = (string)element.Attribute("ref");
            if (sRef != null)
                return ids.TryGetValue(sRef, out object known) ? known : throw new XmlException("Unknown reference " + sRef);

            object obj = Activator.CreateInstance(type, true);
            string sId = (string)element.Attribute("id");
            if (sId != null) ids[sId] = obj;
            foreach (var (property, persist) in GetMembers(type))
            {
                XElement child = element.Element(persist?.Name ?? property.Name);
                if (child == null) continue;
                if (property.CanWrite && property.SetMethod.IsPublic)
                    property.SetValue(obj, ReadValue(child, property.PropertyType, null, ids));
                else if (typeof(IList).IsAssignableFrom(property.PropertyType) && property.GetValue(obj) != null)
                    ReadValue(child, property.PropertyType, property.GetValue(obj), ids);
            }
            return obj;
        }
    }
}
