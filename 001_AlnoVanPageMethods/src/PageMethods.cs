using System;

namespace AlnoVan.PageMethods
{
  /// <summary>
  /// PageMethod exception provides some encapsulation of unexpected/unhandeled
  /// exceptions.
  /// </summary>
  public class PageMethodsException : ApplicationException
  {
    /// <summary>
    /// Message-only form, for failures raised directly here, such as a reference cycle found while
    /// serializing.
    /// </summary>
    public PageMethodsException(string message)
      : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying exception as InnerException so the original cause and its stack survive
    /// the wrapping.
    /// </summary>
    public PageMethodsException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

  /// <summary>
  /// The client script reuses one hidden input with id and name PageMethods_Data, creating it
  /// inside the first form only when absent. Repeated posts therefore overwrite a single value
  /// instead of adding fields. The form's action is switched to the target before submitting, so
  /// the data travels with that form's other fields.
  /// </summary>
  public class Constants
  {
    public const string CUSTOMTOOL_PageMethodsGenerator = "PageMethodsGenerator";
    public const string NAMESPACE_DefaultBase = "MyPageMethods";

    // JavaScript to run when a PageMethodsProxy detects a ProcessPostData:
    public const string ProcessPostClientScript = "<script type=\"text/javascript\">\r\n" +
      "  function PageMethods_ProcessPost(action, data)\r\n" +
      "  {\r\n" +
      "    var form = document.forms[0];\r\n" +
      "    var hiddenField = document.getElementById('PageMethods_Data');\r\n" +
      "    if (hiddenField == null)\r\n" +
      "    {\r\n" +
      "      hiddenField = document.createElement('input');\r\n" +
      "      hiddenField.setAttribute('type', 'hidden');\r\n" +
      "      hiddenField.setAttribute('name', 'PageMethods_Data');\r\n" +
      "      hiddenField.setAttribute('id', 'PageMethods_Data');\r\n" +
      "      form.appendChild(hiddenField);\r\n" +
      "    }\r\n" +
      "\r\n" +
      "    hiddenField.setAttribute('value', data);\r\n" +
      "    form.action = action;    form.submit();\r\n" +
      "  }\r\n" +
      "</script>";
  }

  /// <summary>
  /// By default, page method parameters are not required in the sense that if someone
  /// omits a parameter from a call, say, a string or integer, the value passed to the
  /// corresponding branch method will be null.  This attribute changes the behavior
  /// so that a mismatch between the declared method signature in the declaration
  /// file and parameters in the incoming request cause a goto default action with 
  /// a coresponding warning logged about a warning mismatch.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple=false)]
  public class ParamRequiredAttribute : Attribute
  {
  }

  /// <summary>
  /// Marks a code-behind method as a page method. An argument of true makes it the page's default
  /// method, whose links carry no method name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple=false)]
  public class PageMethodAttribute : Attribute
  {
    public PageMethodAttribute()
    {
    }

    public PageMethodAttribute(bool isDefault)
    {
      IsDefault = isDefault;
    }

    public bool IsDefault { get; private set; }
  }

  /// <summary>
  /// Gives a page method's links the form of an address in which {name} placeholders stand for
  /// the parameters of that name, such as "~/Products/{id}.aspx".
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple=false)]
  public class UrlFormatAttribute : Attribute
  {
    public UrlFormatAttribute(string format)
    {
      Format = format;
    }

    public string Format { get; private set; }
  }

  /// <summary>
  /// The format, in the invariant culture, in which the parameter's value is written to links.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple=false)]
  public class ParamFormatAttribute : Attribute
  {
    public ParamFormatAttribute(string format)
    {
      Format = format;
    }

    public string Format { get; private set; }
  }

  /// <summary>
  /// The query string key under which the parameter travels, in place of its name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple=false)]
  public class ParamNameAttribute : Attribute
  {
    public ParamNameAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; private set; }
  }

  /// <summary>
  /// The parameter's value becomes the link's anchor (#value) instead of a query string value.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple=false)]
  public class AnchorAttribute : Attribute
  {
  }
}
