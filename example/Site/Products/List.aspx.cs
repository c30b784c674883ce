using System;
using AlnoVan.PageMethods;

/// <summary>
/// The product list.
/// </summary>
public partial class Products_List : System.Web.UI.Page
{
  /// <summary>
  /// Shows one product.
  /// </summary>
  [PageMethod]
  public void Show(int id, [ParamName("c")] string color)
  {
  }

  [PageMethod]
  [UrlFormat("~/Products/{from}/List.aspx")]
  public void Filter([ParamFormat("yyyy-MM-dd")] DateTime from, int[] ids, [Anchor] string section)
  {
  }
}
