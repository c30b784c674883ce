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
}
