/*
 * Turns an object graph into JSON text by recursion: Serialize hands the root to SerializeValue,
 * which picks a form by runtime type and calls back into itself for every field, property,
 * dictionary entry or item. Strings, booleans and primitives are written directly, DateTime and
 * decimal as quoted strings, dictionaries as objects, other enumerables as arrays, and any other
 * type as an object built from its public fields and read-write properties. One parents list is
 * threaded through every call below the first container and records the containers whose members
 * are being written, so that an object met again inside itself throws instead of recursing without
 * end.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace AlnoVan.PageMethods.Serialization
{
  /// <summary>
  /// Derived from class of the same name in System.Web.
  /// </summary>
  public class JsonSerializer
  {
    private const string CyclicMessage = "Objects with cyclic references cannot be serialized.";

    public static string Serialize(object o)
    {
      // A null root returns null, not the text "null" that a null nested value produces.
      if (o == null)
        return null;

      StringBuilder output = new StringBuilder();
      SerializeValue(o, output, null);
      return output.ToString();
    }

    private static void SerializeBoolean(bool o, StringBuilder stringBuilder)
    {
      stringBuilder.Append(o ? "true" : "false");
    }

    private static void SerializeCustomObject(object o, StringBuilder stringBuilder, IList parents)
    {
      // The flag puts a comma before every member but the first, and it is shared by the field and
      // property loops, so the first property after any field also gets one.
      bool firstWritten = true;
      stringBuilder.Append('{');
      
      // Fields:
      foreach (FieldInfo field in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
      {
        if (!firstWritten)
          stringBuilder.Append(',');
        SerializeString(field.Name, stringBuilder);
        stringBuilder.Append(':');
        SerializeValue(field.GetValue(o), stringBuilder, parents);
        firstWritten = false;
      }

      // Properties:
      foreach (PropertyInfo property in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty))
      {
        // Only properties with both a public getter and a public setter and no index parameters
        // are written, so read-only properties and indexers are left out.
        MethodInfo getter = property.GetGetMethod();
        if (getter == null)
          continue;
        MethodInfo setter = property.GetSetMethod();
        if (setter == null)
          continue;
        if (getter.GetParameters().Length > 0)
          continue;
        if (!firstWritten)
          stringBuilder.Append(',');
        SerializeString(property.Name, stringBuilder);
        stringBuilder.Append(':');
        SerializeValue(getter.Invoke(o, null), stringBuilder, parents);
        firstWritten = false;
      }
      stringBuilder.Append('}');
    }

    private static void SerializeDictionary(IDictionary o, StringBuilder stringBuilder, IList parents)
    {
      bool firstWritten = true;
      stringBuilder.Append('{');
      foreach (DictionaryEntry entry in o)
      {
        if (!firstWritten)
          stringBuilder.Append(',');
        // Each key is cast to string, so a dictionary with keys of another type throws
        // InvalidCastException here.
        SerializeString((string)entry.Key, stringBuilder);
        stringBuilder.Append(':');
        SerializeValue(entry.Value, stringBuilder, parents);
        firstWritten = false;
      }
      stringBuilder.Append('}');
    }

    private static void SerializeEnumerable(IEnumerable enumerable, StringBuilder stringBuilder, IList parents)
    {
      bool firstItem = true;
      stringBuilder.Append('[');
      foreach (object current in enumerable)
      {
        if (!firstItem)
          stringBuilder.Append(',');
        SerializeValue(current, stringBuilder, parents);
        firstItem = false;
      }
      stringBuilder.Append(']');
    }

    private static void SerializeString(string input, StringBuilder stringBuilder)
    {
      stringBuilder.Append('"');
      stringBuilder.Append(QuoteString(input));
      stringBuilder.Append('"');
    }

    private static void SerializeValue(object o, StringBuilder stringBuilder, IList parents)
    {
      if (o == null)
      {
        stringBuilder.Append("null");
      }
      else if (o is string)
      {
        // Strings are tested before the IEnumerable branch below, which they would also match, so
        // they are written as quoted text and not as an array of characters.
        SerializeString((string) o, stringBuilder);
      }
      else if (o is bool)
      {
        SerializeBoolean((bool) o, stringBuilder);
      }
      else if (o.GetType().IsPrimitive)
      {
        // The invariant culture keeps number formatting independent of the server, so a double 1.5
        // is written as 1.5 and never as 1,5.
        stringBuilder.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
      }
      else
      {
        if (o is IDictionary)
        {
          // The parents list is created at the first container and shared with everything below
          // it. Each container is recorded while its members are written, and meeting a recorded
          // instance again, inside itself, throws PageMethodsException.
          if (parents == null)
          {
            parents = new ArrayList();
          }
          else if (parents.Contains(o))
          {
            throw new PageMethodsException(CyclicMessage);
          }
          parents.Add(o);
          SerializeDictionary((IDictionary) o, stringBuilder, parents);
          // Removing the instance once its members are written means the same object can appear in
          // two sibling slots without throwing; only an object nested inside itself counts as a
          // cycle.
          parents.Remove(o);
        }
        else if (o is IEnumerable)
        {
          if (parents == null)
          {
            parents = new ArrayList();
          }
          else if (parents.Contains(o))
          {
            throw new PageMethodsException(CyclicMessage);
          }
          parents.Add(o);
          SerializeEnumerable((IEnumerable) o, stringBuilder, parents);
          parents.Remove(o);
        }
        else if (o is DateTime)
        {
          // The pattern gives year-month-day, a 24-hour time and the UTC offset, such as +01:00,
          // all inside one JSON string.
          stringBuilder.Append("\"" + ((DateTime) o).ToString("yyyy'-'MM'-'dd HH':'mm':'ss zzz", DateTimeFormatInfo.InvariantInfo) + "\"");
        }
        else if (o is decimal)
        {
          // The decimal keeps its scale and is quoted, so 12.50m is written as "12.50", a string
          // rather than a JSON number.
          stringBuilder.Append("\"" + ((decimal) o).ToString(NumberFormatInfo.InvariantInfo) + "\"");
        }
        else
        {
          if (parents == null)
          {
            parents = new ArrayList();
          }
          else if (parents.Contains(o))
          {
            throw new PageMethodsException(CyclicMessage);
          }
          parents.Add(o);
          SerializeCustomObject(o, stringBuilder, parents);
          parents.Remove(o);
        }
      }
    }

    /// <summary>
    /// Escapes backslash (first, so the escapes added after it stay single), carriage return,
    /// line feed, tab and double quote. For example, a"b becomes a\"b, and a line break becomes the
    /// two characters \n.
    /// </summary>
    internal static string QuoteString(string s)
    {
      s = s.Replace("\\", @"\\");
      s = s.Replace("\r", @"\r");
      s = s.Replace("\n", @"\n");
      s = s.Replace("\t", @"\t");
      s = s.Replace("\"", @"\""");
      return s;
    }
  }
}
