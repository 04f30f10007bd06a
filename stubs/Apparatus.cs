// Stand-in for the maker's Apparatus library, which can't be had here: the type name, JSON and
// data reader helpers, as src/ calls them.
using System;
using System.Data;
using System.Text.Json;

namespace Apparatus
{
    public static class Extensions
    {
        /// <summary>
        /// "Full.Name, AssemblyName", which Type.GetType loads back: of a type itself, and of any
        /// other object that of its type.
        /// </summary>
        public static string FullNameWithAssembly(this object obj)
        {
            Type type = obj as Type ?? obj.GetType();
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }

        /// <summary>
        /// Writes the public properties of the object's concrete type.
        /// </summary>
        public static string ToJson(this object obj)
        {
            return JsonSerializer.Serialize(obj, obj.GetType());
        }

        public static object ObjectFromJson(this Type type, string json)
        {
            return JsonSerializer.Deserialize(json, type);
        }

        public static void CloseSafely(this IDataReader reader)
        {
            if (reader != null && !reader.IsClosed)
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Hands over each row, then closes the reader, also when the action throws.
        /// </summary>
        public static void ForEachRecord(this IDataReader reader, Action<IDataReader> action)
        {
            try
            {
                while (reader.Read())
                {
                    action(reader);
                }
            }
            finally
            {
                reader.CloseSafely();
            }
        }
    }
}
