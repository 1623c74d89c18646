/*
 * Produces, by reflection over a type's readable and writable properties, C# source text for the
 * IStreamWriterReaderSerializable members: a short stream version constant, a TagConstants class,
 * Deserialize and Serialize. Generate walks the same property list three times. The helpers
 * GetReadType, GetReadCast and GetWriteCast pick the reader method and the casts for each property
 * type. The result is only a string to paste into a class, unindented, and nothing is compiled or
 * checked.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Rendazo.Kontoticker.Classes
{
    public class GenerateStreamCode
    {
        #region private methods

        public static string Generate(Type type)
        {
            // One list feeds the tag, read and write loops, so within one call the generated
            // Deserialize reads fields in exactly the order Serialize writes them. A property with
            // only a getter is left out.
            var names = type.GetProperties().Where(prop => prop.CanWrite && prop.CanRead).ToList();
            var code = new StringBuilder();
            code.AppendLine("#region IStreamWriterReaderSerializable");
            code.AppendLine("");
            code.AppendLine("private const short StreamVersion = 1;");
            code.AppendLine("static class TagConstants");
            code.AppendLine("{");
            code.AppendLine("public const string Version = \"Version\";");
            code.AppendLine(string.Format(CultureInfo.InvariantCulture, "public const string GroupName = \"{0}\";", type.Name));
            foreach (var name in names)
            {
                code.AppendLine(string.Format(CultureInfo.InvariantCulture, "public const string {0} = \"{0}\";", name.Name));
            }
            code.AppendLine("}");
            code.AppendLine("");
            code.AppendLine("public void Deserialize(BStreamReader reader, int parentVersionToCheck)");
            code.AppendLine("{");
            // The version is written as a short further down, so it is read back with ReadInt16,
            // and the two must stay in step.
            code.AppendLine("var readVersion = reader.ReadInt16(TagConstants.Version);");
            code.AppendLine("");
            foreach (var name in names)
            {
                // Example: for an int property Count this emits Count =
                // reader.ReadInt32(TagConstants.Count); for an enum property the cast text from
                // GetReadCast comes before the reader call.
                code.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} = {2}reader.Read{1}(TagConstants.{0});", name.Name, GetReadType(name), GetReadCast(name)));
            }
            code.AppendLine("");
            // Emits an empty branch for streams written with a version above 1, where
            // version-dependent reads can be added.
            code.AppendLine("if (readVersion > 1)");
            code.AppendLine("{");
            code.AppendLine("// Update");
            code.AppendLine("}");
            code.AppendLine("}");
            code.AppendLine("");
            code.AppendLine("public void Serialize(BStreamWriter writer)");
            code.AppendLine("{");
            code.AppendLine("writer.WriteGroupStart(TagConstants.GroupName);");
            code.AppendLine("writer.Write((short)StreamVersion, TagConstants.Version);");
            code.AppendLine("");
            foreach (var name in names)
            {
                // Example: int Count becomes writer.Write((Int32)Count, TagConstants.Count);
                // string and other uncast types get no prefix.
                code.AppendLine(string.Format(CultureInfo.InvariantCulture, "writer.Write({0}{1}, TagConstants.{1});", GetWriteCast(name), name.Name));
            }
            code.AppendLine("");
            code.AppendLine("writer.WriteGroupEnd();");
            code.AppendLine("}");
            code.AppendLine("");
            code.AppendLine("#endregion");
            code.AppendLine("");
            return code.ToString();
        }

        /// <summary>
        /// Maps the property type to the suffix of a BStreamReader Read method. Nullable forms of
        /// the value types map like the plain ones, enums are read as Int32, and any type not
        /// listed falls back to String.
        /// </summary>
        private static string GetReadType(System.Reflection.PropertyInfo propertyInfo)
        {
            if (propertyInfo.PropertyType == typeof(string))
            {
                return "String";
            }
            if (propertyInfo.PropertyType == typeof(short) || propertyInfo.PropertyType == typeof(short?))
            {
                return "Int16";
            }
            if (propertyInfo.PropertyType == typeof(int) || propertyInfo.PropertyType == typeof(int?))
            {
                return "Int32";
            }
            if (propertyInfo.PropertyType == typeof(Int32) || propertyInfo.PropertyType == typeof(Int32?))
            {
                return "Int32";
            }
            if (propertyInfo.PropertyType == typeof(Int64) || propertyInfo.PropertyType == typeof(Int64?))
            {
                return "Int64";
            }
            if (propertyInfo.PropertyType == typeof(long) || propertyInfo.PropertyType == typeof(long?))
            {
                return "Int64";
            }
            if (propertyInfo.PropertyType == typeof(DateTime) || propertyInfo.PropertyType == typeof(DateTime?))
            {
                return "DateTime";
            }
            if (propertyInfo.PropertyType == typeof(decimal) || propertyInfo.PropertyType == typeof(decimal?))
            {
                return "Decimal";
            }
            if (propertyInfo.PropertyType == typeof(double) || propertyInfo.PropertyType == typeof(double?))
            {
                return "Double";
            }
            if (propertyInfo.PropertyType == typeof(bool) || propertyInfo.PropertyType == typeof(bool?))
            {
                return "Boolean";
            }
            if (propertyInfo.PropertyType.IsEnum)
            {
                return "Int32";
            }
            return "String";
        }

        /// <summary>
        /// Only enums get a cast, built from Type.ToString as the namespace-qualified type name in
        /// parentheses, so the Int32 read back is converted to the enum.
        /// </summary>
        private static string GetReadCast(System.Reflection.PropertyInfo propertyInfo)
        {
            if (propertyInfo.PropertyType.IsEnum)
            {
                return string.Format(CultureInfo.InvariantCulture, "({0})", propertyInfo.PropertyType);
            }
            return "";
        }

        /// <summary>
        /// Returns a cast only for non-nullable short, int, long and enum properties, so an enum is
        /// written as its Int32 value to match the Int32 read. Nullable and other types are passed
        /// to writer.Write unchanged.
        /// </summary>
        private static string GetWriteCast(System.Reflection.PropertyInfo propertyInfo)
        {
            if (propertyInfo.PropertyType == typeof(short))
            {
                return "(short)";
            }
            if (propertyInfo.PropertyType == typeof(int))
            {
                return "(Int32)";
            }
            if (propertyInfo.PropertyType == typeof(Int32))
            {
                return "(Int32)";
            }
            if (propertyInfo.PropertyType == typeof(Int64))
            {
                return "(Int64)";
            }
            if (propertyInfo.PropertyType == typeof(long))
            {
                return "(Int64)";
            }
            if (propertyInfo.PropertyType.IsEnum)
            {
                return "(Int32)";
            }
            return "";
        }

        #endregion
    }
}
