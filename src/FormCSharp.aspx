<%@ Page Language="C#" AutoEventWireup="false" Inherits="cyravan.WebForm1" %>
<html>
<head>
	<meta charset="utf-8">
	<title>文件列表</title>
	<style>.mouseover { background-color: #e8eef8; }</style>
	<script>
		// 打开删除确认窗口, 窗口关闭后刷新列表
		function showDelDialogAndRefresh(url, name, width, height)
		{
			var win = window.open(url, "_blank", "width=" + width + ",height=" + height);
			var timer = window.setInterval(function()
			{
				if (win.closed)
				{
					window.clearInterval(timer);
					window.location.reload();
				}
			}, 500);
		}
	</script>
</head>
<body>
	<table border="1">
		<tr><th>创建时间</th><th>文件名</th><th>大小</th><th>进度</th><th>操作</th></tr>
		<%=getFilesInfo()%>
	</table>
</body>
</html>
