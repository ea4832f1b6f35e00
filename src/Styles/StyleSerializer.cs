/*
 * Writes a Style as one XML element whose attributes are its public read-write properties, and
 * reads such an element back into a new style instance. Both directions share GetProperties, which
 * builds and caches the ordered property list for each type, and the ToString/FromString pair,
 * which turn each value into culture-invariant text and back. Serialize flags can drop Id, Name,
 * IsDefault, NameInDrawing or the Hash attribute, or cut the element down to a bare style
 * reference. Deserialize picks the class from the element name, sets every property that has a
 * matching attribute, then records the resulting hash.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace Telrarex.Styles
{
    /// <summary>
    /// Запись стиля в XML и чтение обратно.
    /// Стиль - один элемент с именем класса стиля (для предопределенного - имя базового класса,
    /// как у его копии в чертеже), свойства - атрибуты в порядке объявления, начиная с Style:
    /// <code>&lt;NodeMarkStyle Id="..." Name="..." LayerName="*Current*" NameInDrawing="..." IsDefault="False" Color="256" TextStyleName="..." TextHeight="3.5" TextHeightSmall="2.5" Hash="..." /&gt;</code>
    /// Вывод детерминирован: по нему считается Style.Hash.
    /// </summary>
    internal class StyleSerializer
    {
        private const string HashAttribute = "Hash";

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Property lists cached per type and shared by all instances; GetProperties reads and
        /// fills it only under a lock.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo[]> s_properties = new Dictionary<Type, PropertyInfo[]>();

        public void Serialize(XmlWriter writer, Style style)
        {
            // With no flags, every readable property and then the Hash attribute are written.
            Serialize(writer, style, 0);
        }

        public void Serialize(XmlWriter writer, Style style, StyleSerializationFlags flags)
        {
            // The element name and the property list both come from StyleGroupType, not from the
            // runtime class of the style.
            writer.WriteStartElement(style.StyleGroupType.Name);

            foreach (PropertyInfo pi in GetProperties(style.StyleGroupType))
            {
                if (IsSkipped(pi.Name, flags))
                    continue;

                string value;
                try
                {
                    // A getter that throws loses only its own attribute; the trace names the
                    // property and the rest of the element is still written.
                    value = ToString(pi, pi.GetValue(style, null));
                }
                catch (Exception e)
                {
                    Trace.WriteLine("StyleSerializer: " + pi.Name + ": " + e.Message);
                    continue;
                }
                // A null value, e.g. a null string, writes no attribute, so on reading that
                // property keeps whatever the constructor set.
                if (value != null)
                    writer.WriteAttributeString(pi.Name, value);
            }

            // Hash comes after all property attributes; either WithoutHash or StyleRefOnly
            // suppresses it.
            if ((flags & (StyleSerializationFlags.WithoutHash | StyleSerializationFlags.StyleRefOnly)) == 0)
                writer.WriteAttributeString(HashAttribute, style.Hash);

            writer.WriteEndElement();
            // Style.Serialize читает StringWriter до закрытия XmlWriter
            writer.Flush();
        }

        /// <summary>
        /// Читает стиль из текущего элемента. При успехе элемент прочитан целиком;
        /// при неудаче возвращает null, а читатель остается на элементе (на его первом атрибуте, если он есть,
        /// чтобы вызывающий мог сделать MoveToElement(); Skip()).
        /// </summary>
        public object Deserialize(XmlReader reader)
        {
            // If the current content is not an element start, null is returned and the reader is
            // not moved past it.
            if (reader.MoveToContent() != XmlNodeType.Element)
                return null;

            Style style = null;
            try
            {
                // An unknown or non-Style element name gives a null type, and a constructor that
                // throws is traced; both reach the null return below. Passing true also allows a
                // non-public parameterless constructor.
                Type type = GetStyleType(reader.LocalName);
                if (type != null)
                    style = (Style)Activator.CreateInstance(type, true);
            }
            catch (Exception e)
            {
                Trace.WriteLine("StyleSerializer: " + reader.LocalName + ": " + e.Message);
            }
            if (style == null)
            {
                reader.MoveToFirstAttribute();
                return null;
            }

            var values = new Dictionary<string, string>();
            // Attributes are collected first so properties are set in the cached property order
            // rather than document order; on an element, MoveToNextAttribute lands on the first
            // attribute.
            while (reader.MoveToNextAttribute())
                values[reader.LocalName] = reader.Value;
            // Back on the element, so the Skip below consumes the whole element.
            reader.MoveToElement();

            // Сеттеры вызываются напрямую: PropertyDescriptor не пишет в свойства с [ReadOnly(true)] (Id)
            foreach (PropertyInfo pi in GetProperties(style.GetType()))
            {
                string value;
                // A property with no attribute keeps its constructed value; attributes matching no
                // property are ignored.
                if (!values.TryGetValue(pi.Name, out value))
                    continue;
                try
                {
                    // A value that fails to parse or a setter that throws is traced, that property
                    // keeps its previous value, and reading goes on.
                    pi.SetValue(style, FromString(pi, value), null);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("StyleSerializer: " + pi.Name + "=\"" + value + "\": " + e.Message);
                }
            }

            // Skip moves past the element and any child content, leaving the reader on the
            // following node.
            reader.Skip();
            // Hash is read after all setters ran, so it reflects the loaded values rather than the
            // Hash attribute text.
            style.SetInitialHash(style.Hash);
            return style;
        }

        private static bool IsSkipped(string name, StyleSerializationFlags flags)
        {
            // Id is tested before StyleRefOnly, so a style reference still writes Id unless
            // WithoutStyleId is also set; with StyleRefOnly every other property is skipped.
            if (name == "Id")
                return (flags & StyleSerializationFlags.WithoutStyleId) != 0;
            // Ссылка на стиль - только его Id
            if ((flags & StyleSerializationFlags.StyleRefOnly) != 0)
                return true;
            switch (name)
            {
                case "Name":
                    return (flags & StyleSerializationFlags.WithoutName) != 0;
                case "IsDefault":
                    return (flags & StyleSerializationFlags.WithoutIsDefault) != 0;
                case "NameInDrawing":
                    return (flags & StyleSerializationFlags.WithoutNameInDrawing) != 0;
            }
            return false;
        }

        private static Type GetStyleType(string name)
        {
            // Lookup is confined to the assembly of Style and this namespace; e.g. element
            // NodeMarkStyle resolves to Telrarex.Styles.NodeMarkStyle.
            Type type = typeof(Style).Assembly.GetType("Telrarex.Styles." + name);
            // Abstract classes and types outside the Style hierarchy give null, so only concrete
            // Style classes are created.
            if (type == null || type.IsAbstract || !typeof(Style).IsAssignableFrom(type))
                return null;
            // Предопределенный стиль читается как его изменяемая копия
            if (type.IsDefined(typeof(PredefinedStyleAttribute), false))
                type = type.BaseType;
            return type;
        }

        /// <summary>
        /// Открытые свойства с открытыми get и set, без [XmlIgnore]; сначала свойства базовых классов,
        /// внутри класса - в порядке объявления.
        /// </summary>
        private static PropertyInfo[] GetProperties(Type type)
        {
            // The lock covers both lookup and fill, so concurrent first calls for one type build
            // its list once.
            lock (s_properties)
            {
                PropertyInfo[] res;
                if (s_properties.TryGetValue(type, out res))
                    return res;

                var hierarchy = new List<Type>();
                // Walks up while the class is assignable to Style and inserts each at the front,
                // giving base-first order; e.g. for a class derived directly from Style the list
                // is Style, then that class.
                for (Type t = type; t != null && typeof(Style).IsAssignableFrom(t); t = t.BaseType)
                    hierarchy.Insert(0, t);

                var names = new HashSet<string>();
                var list = new List<PropertyInfo>();
                foreach (Type t in hierarchy)
                {
                    // DeclaredOnly returns only each class's own properties, and sorting by
                    // MetadataToken restores their order, since reflection returns properties in
                    // no guaranteed order.
                    PropertyInfo[] props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    Array.Sort(props, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                    foreach (PropertyInfo pi in props)
                    {
                        // Indexers, properties lacking a public getter or setter, and [XmlIgnore]
                        // ones are dropped; names.Add rejects a name already taken lower in the
                        // hierarchy, so an override keeps the base slot and PropertyInfo, whose
                        // calls still dispatch to the override.
                        if (pi.GetIndexParameters().Length != 0 || pi.GetGetMethod() == null || pi.GetSetMethod() == null ||
                            pi.IsDefined(typeof(XmlIgnoreAttribute), true) || !names.Add(pi.Name))
                            continue;
                        list.Add(pi);
                    }
                }
                res = list.ToArray();
                s_properties.Add(type, res);
                return res;
            }
        }

        private static string ToString(PropertyInfo pi, object value)
        {
            if (value == null)
                return null;

            Type type = pi.PropertyType;
            if (type == typeof(string))
                return (string)value;
            // The "R" format writes text that parses back to the identical double; e.g. 3.5 is
            // written as 3.5.
            if (type == typeof(double))
                return ((double)value).ToString("R", Invariant);
            // For these types ToString does not depend on culture: True/False, the hyphenated Guid
            // form, enum member names (comma-joined for flags), all accepted by the parsers in
            // FromString.
            if (type == typeof(bool) || type == typeof(Guid) || type.IsEnum)
                return value.ToString();
            // Other primitives such as int, and decimal, use the invariant culture, so any decimal
            // point is always '.'.
            if (type.IsPrimitive || type == typeof(decimal))
                return Convert.ToString(value, Invariant);
            // Прочее (Color) - через конвертер свойства с инвариантной культурой
            return GetConverter(pi).ConvertToInvariantString(value);
        }

        private static object FromString(PropertyInfo pi, string value)
        {
            Type type = pi.PropertyType;
            if (type == typeof(string))
                return value;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent, but no thousands
            // separators.
            if (type == typeof(double))
                return double.Parse(value, NumberStyles.Float, Invariant);
            if (type == typeof(bool))
                return bool.Parse(value);
            if (type == typeof(Guid))
                return new Guid(value);
            // Enum.Parse is case-sensitive here and also accepts a numeric string.
            if (type.IsEnum)
                return Enum.Parse(type, value);
            if (type.IsPrimitive || type == typeof(decimal))
                return Convert.ChangeType(value, type, Invariant);
            return GetConverter(pi).ConvertFromInvariantString(value);
        }

        /// <summary>
        /// Конвертер свойства ([TypeConverter] свойства или его типа).
        /// </summary>
        private static TypeConverter GetConverter(PropertyInfo pi)
        {
            // Going through TypeDescriptor lets a [TypeConverter] on the property win over the
            // type's own; if the property is not listed there, the type's converter is used.
            PropertyDescriptor pd = TypeDescriptor.GetProperties(pi.DeclaringType)[pi.Name];
            return pd != null ? pd.Converter : TypeDescriptor.GetConverter(pi.PropertyType);
        }
    }
}
