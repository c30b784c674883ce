using System;
using System.Collections;
using AlnoVan.PageMethods;
using AlnoVan.PageMethods.Serialization;

public partial class _Default : System.Web.UI.Page
{
  protected string PostLink;
  protected string FormattedPostLink;
  protected string Json;

  /// <summary>
  /// The site's home page.
  /// </summary>
  [PageMethod(true)]
  public void Index(int page)
  {
  }

  protected void Page_Load(object sender, EventArgs e)
  {
    // The post variant registers its client scripts, which must happen before rendering.
    PostLink = MyPageMethods.Products.List.Show_Post(5, "Red", this);
    FormattedPostLink = MyPageMethods.Products.List.Filter_Post(new DateTime(2026, 12, 13), new int[] { 1, 2 }, "top", this);

    Hashtable data = new Hashtable();
    data["path"] = @"C:\dir";
    data["items"] = new object[] { "a", 1, true };
    Json = JsonSerializer.Serialize(data);
  }
}
