<%@ Page Language="C#" ValidateRequest="false" %>
<%@ Register TagPrefix="lanlato" Namespace="Lanlato.Data.Library.HtmlEditor" Assembly="Lanlato.Data.Library.HtmlEditor" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8"><title>Lanlato HtmlEditor</title></head>
<body>
<form runat="server">
	<lanlato:HtmlEditor id="Editor" runat="server" ConfigFile="/config/" />
	<input type="submit" id="Submit" value="提交" />
</form>
<pre id="Posted"><%= IsPostBack ? Server.HtmlEncode(Editor.Text) : "" %></pre>
</body>
</html>
