<%@ Page Language="C#" CodeFile="Default.aspx.cs" Inherits="_Default" %>
<html>
<body>
  <form id="form1" runat="server">
    <p>Get: <a href="<%= ResolveUrl(MyPageMethods.Products.List.Show(42, "Blue & Green")) %>">Show</a></p>
    <p>Formatted: <a href="<%= ResolveUrl(MyPageMethods.Products.List.Filter(new DateTime(2026, 12, 13), new int[] { 1, 2 }, "top")) %>">Filter</a></p>
    <p>GetPostData: <%= MyPageMethods.Products.List.Show_GetPostData(7, null) %></p>
    <p>Raw: <%= MyPageMethods.Products.List.Show_Raw(7, "b") %></p>
    <p>Default: <%= MyPageMethods.Default.Index(3) %></p>
    <p>Post: <a href="<%= PostLink %>">Post</a></p>
    <p>Formatted post: <a href="<%= FormattedPostLink %>">Filter</a></p>
    <p>Json: <%= Server.HtmlEncode(Json) %></p>
  </form>
</body>
</html>
