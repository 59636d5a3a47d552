<%@ Page Language="C#" AutoEventWireup="false" Inherits="cyravan.ErrorMessage" %>
<html>
<head>
	<meta charset="utf-8">
	<title>错误信息</title>
</head>
<body>
	<p><%=cyravan.dirinfo.errorMessage%></p>
</body>
</html>
