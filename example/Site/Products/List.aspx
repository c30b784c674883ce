<%@ Page Language="C#" CodeFile="List.aspx.cs" Inherits="Products_List" %>
<html>
<body>
  <p>Products: <%= Server.HtmlEncode(Request.QueryString.ToString()) %></p>
</body>
</html>
