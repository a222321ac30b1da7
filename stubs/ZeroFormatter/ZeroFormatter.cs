// Stand-in for the ZeroFormatter serializer, which no registry here serves. It has only what
// MacroTrader's FileMx4Manager calls, in a binary form of its own: the [Index] properties of a
// [ZeroFormattable] class in index order, each value as a 32-bit length (-1 for null, the item
// count for a list) followed by its bytes. Bytes that do not form such a pack make Deserialize throw.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZeroFormatter
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ZeroFormattableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IndexAttribute : Attribute
    {
        public int Index { get; }

        public IndexAttribute(int index)
        {
            Index = index;
        }
    }

    public static class ZeroFormatterSerializer
    {
        public static byte[] Serialize<T>(T obj)
        {
            MemoryStream ms = new MemoryStream();
            WriteValue(new BinaryWriter(ms), typeof(T), obj);
            return ms.ToArray();
        }

        public static T Deserialize<T>(byte[] bytes)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
            T obj = (T)ReadValue(reader, typeof(T));
            if (reader.BaseStream.Position != bytes.Length)
                throw new InvalidDataException("Bytes left after the " + typeof(T).Name);
            return obj;
        }

        private static IEnumerable<PropertyInfo> GetMembers(Type type)
        {
            if (type.GetCustomAttribute<ZeroFormattableAttribute>() == null)
                throw new InvalidOperationException(type.Name + " is not ZeroFormattable");
            return type.GetProperties()
                .Where(p => p.GetCustomAttribute<IndexAttribute>() != null)
                .OrderBy(p => p.GetCustomAttribute<IndexAttribute>().Index);
        }

        private static Type GetItemType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
        }

        private static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            if (value == null)
            {
                writer.Write(-1);
            }
            else if (type == typeof(string) || type == typeof(byte[]))
            {
                byte[] bytes = value as byte[] ?? Encoding.UTF8.GetBytes((string)value);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            else if (GetItemType(type) != null)
            {
                IList list = (IList)value;
                writer.Write(list.Count);
                foreach (object item in list)
                    WriteValue(writer, GetItemType(type), item);
            }
            else
            {
                // An object carries its own byte size, so a reader can tell a cut or foreign
                // pack from a valid one.
                MemoryStream ms = new MemoryStream();
                BinaryWriter inner = new BinaryWriter(ms);
                foreach (PropertyInfo property in GetMembers(type))
                    WriteValue(inner, property.PropertyType, property.GetValue(value));
                writer.Write((int)ms.Length);
                writer.Write(ms.ToArray());
            }
        }

        private static object ReadValue(BinaryReader reader, Type type)
        {
            int length = reader.ReadInt32();
            long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (length == -1)
                return null;
            // Every list item takes at least its 4-byte length.
            if (length < 0 || (GetItemType(type) != null ? length * 4L : length) > remaining)
                throw new InvalidDataException("Length " + length + " does not fit the pack");

            if (type == typeof(string))
                return Encoding.UTF8.GetString(reader.ReadBytes(length));
            if (type == typeof(byte[]))
                return reader.ReadBytes(length);
            if (GetItemType(type) != null)
            {
                IList list = (IList)Activator.CreateInstance(type);
                for (int i = 0; i < length; i++)
                    list.Add(ReadValue(reader, GetItemType(type)));
                return list;
            }

            long end = reader.BaseStream.Position + length;
            object obj = Activator.CreateInstance(type);
            foreach (PropertyInfo property in GetMembers(type))
                property.SetValue(obj, ReadValue(reader, property.PropertyType));
            if (reader.BaseStream.Position != end)
                throw new InvalidDataException(type.Name + " does not end where its size says");
            return obj;
        }
    }
}
