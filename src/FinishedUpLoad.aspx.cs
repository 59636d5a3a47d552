/*
 * Completes an upload once all its blocks are sent: it deletes the block status file, renames the
 * temporary data file to its final name and marks the database row finished under that name. Names
 * are built as in QueryFileStatus and SaveFileBlocks, by inserting the MD5 ID before the extension
 * of the original name, so all three pages address the same files under dirinfo.filePathRootDir.
 * Invalid input gets an HTTP 500 with no body; other failures are written back as text.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Data.SqlClient;


namespace cyravan
{
	/// <summary>
	/// 服务器端文件上传完毕处理,根据结果来重命名临时文件.
	/// </summary>
	public class FinishedUpLoad : System.Web.UI.Page
	{
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			
		  // 在此处放置允许页面 的用户代码 
			
			string strFileOriginalName  = "";
			string strFileMd5ID  = "";

			string strTempFileName	= "";
			string strFilePath		= "";

			string strUploadInfFilePath = "";
			string strUploadInfFileName = "";

			string strFileName		= "";//正常的文件名称
			string strRealFilePath	= "";//正常的文件路径

			string strServerResult	= "";

			string strFileRealPrefix = "";//真实的文件名的前缀
			string strFileRealPostfix = "";
			int stringDotIndex = 0;
			bool oRet = false;
			bool oRowsAffected = false;


		
			strFileMd5ID	    = (Request["NTKOLF_FileMd5ID"] == null) ? "" : Request["NTKOLF_FileMd5ID"].ToString();
			strFileOriginalName = (Request["NTKOLF_FileOriginalName"] == null) ? "" : Request["NTKOLF_FileOriginalName"].ToString();
			
			
			
			// Both values become parts of a path, so each must be non-empty and free of any
			// character Path.GetInvalidFileNameChars lists.
			if (strFileMd5ID == "" || strFileOriginalName == "" || !IsPlainFileName(strFileMd5ID) || !IsPlainFileName(strFileOriginalName))
			{
				strServerResult+="文件信息错误!\n";

				Response.StatusCode = 500;
				Response.StatusDescription = strServerResult;
				Response.SuppressContent = true;//不显示错误内容
				// Response.End stops the page here, so the name building below only sees accepted
				// input.
				Response.End();
			}
		
			
			stringDotIndex		= strFileOriginalName.LastIndexOf(".");
			if(-1 != stringDotIndex)
			{
				strFileRealPostfix	=strFileOriginalName.Substring(stringDotIndex);
				strFileRealPrefix	=strFileOriginalName.Substring(0,stringDotIndex);
			}
			else
			{
				strFileRealPostfix	= "";
				strFileRealPrefix	=strFileOriginalName;
			}

			// Example: original name report.doc with ID abc gives prefix report and postfix .doc,
			// so the temporary file is reportabc.doc.~tmp!, the final file reportabc.doc and the
			// status file reportabc.doc.uif; a name without a dot gets the ID appended at its end.
			strTempFileName		=strFileRealPrefix + strFileMd5ID+strFileRealPostfix+dirinfo.NTKOLF_TempExt;
			strFilePath			=dirinfo.filePathRootDir+strTempFileName;//临时文件
			
			strFileName			=strFileRealPrefix + strFileMd5ID+strFileRealPostfix;
			strRealFilePath		=dirinfo.filePathRootDir+strFileName;//正常的文件
			
			strUploadInfFileName=	strFileRealPrefix + strFileMd5ID+strFileRealPostfix+ dirinfo.NTKOLF_UploadInfoFileExt ;
			strUploadInfFilePath=dirinfo.filePathRootDir+strUploadInfFileName;
		


			try
			{
				// When the final file already exists the temporary file is left untouched and the
				// check below still passes, so calling this page again after a completed finish
				// reports success again.
				if (File.Exists(strUploadInfFilePath))//存在记录文件则删除之
					File.Delete(strUploadInfFilePath);
				//如果不存在相同的正常的文件并且存在临时文件,那么重命名
				if(!File.Exists(strRealFilePath) && File.Exists(strFilePath))
					File.Move(strFilePath,strRealFilePath);
				
				//检查
				if(File.Exists(strRealFilePath)) 
					oRet = true;
				else
				{
					oRet = false;
					strServerResult +="重命名文件失败!\n";
				}
				

			}
			catch(Exception fe)
			{
				oRet = false;
				strServerResult +="重命名文件失败:\n"+fe.Message+"\n";
				
			}
			if(!oRet)
			{
				Response.Write("错误:\n"+strServerResult+"\n");
			
				
			}
			else
			{
			
				

				//取连接
				SqlConnection conn = (SqlConnection)Session["conn"];

				SqlCommand SqlCommand1 = new SqlCommand();
				SqlCommand1.CommandText = "update "+dirinfo.fileInfoTableName+" set IsFinished=1,FileName=@FileName where FileMd5ID =@FileMd5ID";
				SqlCommand1.Parameters.AddWithValue("@FileName",strFileName);
				SqlCommand1.Parameters.AddWithValue("@FileMd5ID",strFileMd5ID);
				SqlCommand1.Connection = conn;
			
				try
				{
					// The session connection may already be open, so it is opened only when its
					// state is not Open.
					if (conn.State.ToString().ToUpper()!= "OPEN" ) 
						conn.Open();
					//执行sql命令,更新
					SqlCommand1.ExecuteNonQuery();
					conn.Close();
					// This flag records only that the update ran without an exception; the row
					// count ExecuteNonQuery returns is not checked.
					oRowsAffected = true;

				}
				catch(Exception sqlEx)
				{
					oRowsAffected = false;
					strServerResult +="更新sql数据库失败:\n"+sqlEx.Message+"\n";
					conn.Close();
				}

				if(oRowsAffected && oRet!=false)
					Response.Write("上传成功!");
				else
					Response.Write("错误:\n"+strServerResult+"\n");
			}
		}

		private static bool IsPlainFileName(string name)
		{
			return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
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
