<%@ Page Language="C#" AutoEventWireup="false" Inherits="cyravan.DeleteFileUI" %>
<html>
<head>
	<meta charset="utf-8">
	<title>删除文件</title>
</head>
<body>
<% if (deleteFileURL != "") { %>
	<p>确定要删除该文件吗?</p>
	<p><a href="<%=deleteFileURL%>">删除</a> <a href="javascript:window.close();">取消</a></p>
<% } else { %>
	<p>没有要删除的文件.</p>
<% } %>
</body>
</html>
