/*
 * Renders the file list as HTML table rows. getFilesInfo reads every row of
 * dirinfo.fileInfoTableName and emits one row per upload with its time, name, size, progress and a
 * delete link to DeleteFileUI.aspx, plus a download link under uploadfiles once the upload is
 * finished. Progress for unfinished uploads comes from the block status file written by
 * SaveFileBlocks, whose 4-byte entries each hold the length of one stored block. A failure stores
 * its message in dirinfo.errorMessage and redirects to ErrorMessage.aspx.
 */
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.IO;

namespace cyravan
{
	/// <summary>
	/// WebForm1 的摘要说明。
	/// </summary>
	public class WebForm1 : System.Web.UI.Page
	{
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			Response.Cache.SetNoStore();
			//设置文档类型
			Response.AddHeader("pragma","no-cache");
			Response.AddHeader("Cache-Control","no-store, must-revalidate");
		}

		/// <summary>
		/// Picks a unit by size: bytes under 1024, kb under 1024 kb, and above that kb when
		/// isShowKbOnly is set or megabytes otherwise; e.g. 500 gives 500字节, 1536 gives 1.5kb and
		/// 3145728 gives 3m, since the #.## format drops trailing zeros.
		/// </summary>
		private string FormatSize(double size,bool isShowKbOnly)
		{
			string strSizeDesc="";
			if (size<1024)
				strSizeDesc=size+"字节";
			else if(size/1024.0<1024) 
				strSizeDesc=(size/1024.0).ToString("#.##")+"kb";
			else if(isShowKbOnly)
				strSizeDesc=(size/1024.0).ToString("#.##")+"kb";
			else
				strSizeDesc=(size/1048576.0).ToString("#.##")+"m";
			return	strSizeDesc;
		}

		public string getFilesInfo()
		{
		
	
			//正常状态下用html代码显示返回值
			string html =""; 
			string strFileMd5ID="";
			string strFileOriginalName="";
			string strFileName="";
			string strCreateTime="";
			bool isFinished = false;
			string strUploadInfoFileName="";
			string strUploadInfoFilePath="";
			string strFileSizeDesc="";
			string strHtmlFileName="";//列表中显示的文件名
			string strScriptFileName="";//删除链接中的文件名
			
			string strHtmlSpacePer = "100%";
			
			string strSqlComm = "select * from "+dirinfo.fileInfoTableName;

			//取连接
			SqlConnection conn = (SqlConnection)Session["conn"];

			//构造数据库连接
			DataTable dt=new DataTable(dirinfo.fileInfoTableName);
			SqlDataAdapter MyCommand1 = new SqlDataAdapter(strSqlComm, conn); 
			long existFileSize = 0;
			long fileSize = 0;
			try
			{
				MyCommand1.Fill(dt);
 
				for(int i=0;i!=dt.Rows.Count;i++)
				{
					strFileMd5ID=dt.Rows[i]["FileMd5Id"].ToString();
					strFileOriginalName=dt.Rows[i]["FileOriginalName"].ToString();
					strFileName=dt.Rows[i]["FileName"].ToString();
					strCreateTime=dt.Rows[i]["CreateTime"].ToString();
					// These unboxing casts need IsFinished to come back as bool and FileSize as
					// long; any other type, or a database null, throws and ends in the catch
					// below.
					isFinished =(bool)dt.Rows[i]["IsFinished"];
					strUploadInfoFileName=dt.Rows[i]["UploadInfoFileName"].ToString();
					fileSize	=(long)dt.Rows[i]["FileSize"];
					
					strFileSizeDesc = FormatSize(fileSize,false);
					//替换文件名中的特殊符号 
					strFileOriginalName=strFileOriginalName.Replace(" ","+");
					//文件名按html编码显示; 删除链接是javascript:地址, 按javascript字符串, 地址中的%和html属性编码
					strHtmlFileName=HttpUtility.HtmlEncode(strFileOriginalName);
					strScriptFileName=HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(strFileOriginalName)).Replace("%","%25");
					
					if(!isFinished)
					{
						strUploadInfoFilePath=dirinfo.filePathRootDir+strUploadInfoFileName;

						if(File.Exists(strUploadInfoFilePath))
						{
							//取已有文件大小
							//打开文件
							FileStream fs   =  File.OpenRead(strUploadInfoFilePath); 
							BinaryReader  br =new BinaryReader(fs);
							
							existFileSize = 0;

							//状态文件最后不足4个字节的部分没有写完, 不计算
							try
							{
								// Summing the entries gives the bytes stored so far, since each
								// written entry holds one block's length and slots never written
								// read as zero; fs.Length/4 leaves out a trailing partial entry.
								for(int j=0;j!=fs.Length/4;j++)
									existFileSize += br.ReadInt32();
							}
							finally
							{
								//关闭状态文件
								br.Close();
								fs.Close();
							}

							// Integer percentage in long arithmetic: 262144 bytes stored of a
							// 1000000-byte file gives 26214400/1000000 = 26%.
							strHtmlSpacePer = 100*existFileSize/fileSize+"%";
							html=html+"<tr onmouseover='this.className=\"mouseover\"'  onmouseout='this.className=\"mouseout\"'><td>"
								+strCreateTime+"</td><!--<td>"+strFileMd5ID+"</td>--><td>"+strHtmlFileName+"</td><td>"+strFileSizeDesc+
								"</td><td>"+strHtmlSpacePer+"</td><td><a href=javascript:showDelDialogAndRefresh(\"DeleteFileUI.aspx?FileMd5ID="
								+strFileMd5ID+"\",\""+strScriptFileName+"\",450,200);>删除</a></td></tr>";
						}
						else
							html=html+"<tr onmouseover='this.className=\"mouseover\"'  onmouseout='this.className=\"mouseout\"'><td>"
								+strCreateTime+"</td><!--<td>"+strFileMd5ID+"</td>--><td>"+strHtmlFileName+"</td><td colspan=2>"
								+strFileSizeDesc+ "[状态信息文件不存在]</td> <td><a href=javascript:showDelDialogAndRefresh(\"DeleteFileUI.aspx?FileMd5ID="
								+strFileMd5ID+"\",\""+strScriptFileName+"\",450,200);>删除</a></td></tr>";
					}
					else
					{
						strHtmlSpacePer = "100%";
						html=html+"<tr onmouseover='this.className=\"mouseover\"'  onmouseout='this.className=\"mouseout\"'><td>"
							+strCreateTime+"</td><!--<td>"+strFileMd5ID+"</td>--><td>"+strHtmlFileName+"</td><td>"+strFileSizeDesc+
							"</td><td>"+strHtmlSpacePer+"</td><td><a href=javascript:showDelDialogAndRefresh(\"DeleteFileUI.aspx?FileMd5ID="
							+strFileMd5ID+"\",\""+strScriptFileName+"\",450,200);>删除</a> <a href=uploadfiles\\"+Uri.EscapeDataString(strFileName)+
							" target=_blank>下载</a></td></tr>";
					}  
			
				}
		
 
			}
			catch(Exception fileex)
			{
				// dirinfo.errorMessage is static, so this message is shared by every request until
				// the next failure overwrites it.
				dirinfo.errorMessage  =  "<b>"+HttpUtility.HtmlEncode(fileex.Message)+"</b><br>"+fileex.StackTrace;
				Response.Redirect("ErrorMessage.aspx",true);
			}
			finally
			{
				// The finally block still runs when Response.Redirect ends the request, so the
				// session connection is closed on every path.
				dt.Clear();
				conn.Close();
			}

		
			// An empty table gives an empty string, i.e. no rows.
			return html;
		}


		#region Web Form 设计器生成的代码
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: 该调用是 ASP.NET Web 窗体设计器所必需的。
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
