using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;

namespace AlnoVan.PageMethods
{
  /// <summary>
  /// One argument of a generated page method link: the query string key, the value, the format or
  /// TypeConverter that writes it, and whether it is the link's anchor.
  /// </summary>
  public class UrlParam
  {
    public UrlParam(string name, object value, string format, bool isAnchor, string converter)
    {
      Name = name;
      Value = value;
      Format = format;
      IsAnchor = isAnchor;
      Converter = converter;
    }

    public string Name { get; private set; }
    public object Value { get; private set; }
    public string Format { get; private set; }
    public bool IsAnchor { get; private set; }
    public string Converter { get; private set; }
  }

  /// <summary>
  /// Builds the links that the generated page method classes return.
  /// </summary>
  public static class PageMethodsEngine
  {
    public const string SUFFIX_Post = "_Post";
    public const string SUFFIX_GetPostData = "_GetPostData";
    public const string SUFFIX_Raw = "_Raw";

    /// <summary>
    /// The query string key that names the page method called.
    /// </summary>
    public const string PARAM_PageMethod = "pm";

    /// <summary>
    /// For a page's default method, which carries no name.
    /// </summary>
    public static string BuildQueryString(params UrlParam[] parameters)
    {
      return BuildQueryString(null, parameters);
    }

    /// <summary>
    /// Gives "?pm=name&amp;key=value...#anchor": keys and values URL-encoded, null values left
    /// out, the key repeated for each item of an array. Empty when there is nothing to carry.
    /// </summary>
    public static string BuildQueryString(string methodName, params UrlParam[] parameters)
    {
      StringBuilder query = new StringBuilder();
      string anchor = null;

      if (!string.IsNullOrEmpty(methodName))
        AppendPair(query, PARAM_PageMethod, methodName);

      foreach (UrlParam param in parameters)
      {
        if (param.Value == null)
          continue;

        if (param.IsAnchor)
          anchor = "#" + HttpUtility.UrlEncode(FormatValue(param, param.Value));
        else if (param.Value is Array)
        {
          foreach (object item in (IEnumerable) param.Value)
            if (item != null)
              AppendPair(query, param.Name, FormatValue(param, item));
        }
        else
          AppendPair(query, param.Name, FormatValue(param, param.Value));
      }

      return query.ToString() + anchor;
    }

    /// <summary>
    /// Fills the {name} placeholders of urlFormat with the parameters of that name; url gets the
    /// filled format followed by the query string of the other parameters. Returns the query
    /// string of all parameters, as BuildQueryString does.
    /// </summary>
    public static string BuildQueryStringAndFormattedUrl(string urlFormat, string methodName, out string url, params UrlParam[] parameters)
    {
      Dictionary<string, UrlParam> placed = new Dictionary<string, UrlParam>();
      foreach (UrlParam param in parameters)
        placed[param.Name] = param;

      List<UrlParam> others = new List<UrlParam>(parameters);
      string path = Regex.Replace(urlFormat, @"\{(\w+)\}", delegate(Match m)
      {
        UrlParam param;
        if (!placed.TryGetValue(m.Groups[1].Value, out param))
          return m.Value;
        others.Remove(param);
        return param.Value == null ? string.Empty : Uri.EscapeDataString(FormatValue(param, param.Value));
      });

      url = path + BuildQueryString(methodName, others.ToArray());
      return BuildQueryString(methodName, parameters);
    }

    private static void AppendPair(StringBuilder query, string key, string value)
    {
      query.Append(query.Length == 0 ? '?' : '&');
      query.Append(HttpUtility.UrlEncode(key));
      query.Append('=');
      query.Append(HttpUtility.UrlEncode(value));
    }

    private static string FormatValue(UrlParam param, object value)
    {
      if (!string.IsNullOrEmpty(param.Converter))
      {
        // The site's own converters (App_Code, bin) are known to BuildManager alone.
        Type type = Type.GetType(param.Converter) ?? BuildManager.GetType(param.Converter, true);
        TypeConverter converter = (TypeConverter) Activator.CreateInstance(type);
        return converter.ConvertToInvariantString(value);
      }

      if (!string.IsNullOrEmpty(param.Format) && value is IFormattable)
        return ((IFormattable) value).ToString(param.Format, CultureInfo.InvariantCulture);

      return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
  }
}
