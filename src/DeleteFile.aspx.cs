/*
 * Deletes one uploaded file, given by the FileMd5ID request value, together with its block status
 * file and then its database row. It looks the row up through the session's SqlConnection and
 * checks both stored names. It deletes both files under dirinfo.filePathRootDir and removes the
 * row only once neither file remains. A single text message is written back: success, or the
 * reason for failure.
 */
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;//file
using System.Data.SqlClient;

namespace cyravan
{
	/// <summary>
	/// 删除文件
	/// </summary>
	public class DeleteFile : System.Web.UI.Page
	{
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			string strFileMd5ID = null;
			string strFileOriginalName = null;
			string strFilePath = null;
		
			string strUploadInfoFileName = null;
			string strUploadInfoFilePath = null;

			bool currRes = false;//操作是否成功
			bool isOKDelete = false;
			string strErrorInfo = null;
			
			strFileMd5ID = Request["FileMd5ID"];
			if(strFileMd5ID == null)
			{
				Response.Write("删除的FileMd5Id为空");
				// Response.End stops the page here, so the lookup below never runs without an ID.
				Response.End();
			}

			//取连接
			SqlConnection conn = (SqlConnection)Session["conn"];
			
		
			//构造数据库连接
			DataTable dt = new DataTable(dirinfo.fileInfoTableName);
			SqlCommand nCommand = null; 
			SqlDataAdapter fileIDAdapter = new SqlDataAdapter("select * from "+dirinfo.fileInfoTableName+" where FileMd5ID=@FileMd5ID",conn);
			fileIDAdapter.SelectCommand.Parameters.AddWithValue("@FileMd5ID",strFileMd5ID);

			try
			{
				// Fill opens and closes the connection itself when it is closed, so no Open is
				// needed before it, unlike the delete below.
				fileIDAdapter.Fill(dt);

				if(dt.Rows.Count>0)
				{

					// FileName holds the temporary name stored when the row was created, or the
					// final name once FinishedUpLoad has renamed the file, so an upload can be
					// deleted at either stage.
					strFileOriginalName = dt.Rows[0]["FileName"].ToString();
					strFilePath = dirinfo.filePathRootDir+strFileOriginalName;
					strUploadInfoFileName = dt.Rows[0]["UploadInfoFileName"].ToString();
					strUploadInfoFilePath = dirinfo.filePathRootDir+strUploadInfoFileName;
					
					//清理datable
					dt.Clear();
					// A name with any character that Path.GetInvalidFileNameChars lists, such as a
					// directory separator, stops the request before anything is deleted.
					if(!IsPlainFileName(strFileOriginalName) || !IsPlainFileName(strUploadInfoFileName))
					{
						currRes = false;
						strErrorInfo = "删除文件失败,文件名无效\n"+strFilePath+"\n"+strUploadInfoFilePath;
					}
					else
					{
					//删除文件
					File.Delete(strFilePath);
					// File.Delete raises no error for a file that is already absent, so the
					// outcome is judged by the Exists check that follows.
					File.Delete(strUploadInfoFilePath);
					if(File.Exists(strFilePath)||File.Exists(strUploadInfoFilePath))
					{
						currRes = false;
						strErrorInfo = "删除文件失败,可能文件正在被使用\n"+strFilePath+"\n"+strUploadInfoFilePath;
					}
					else
					{
						currRes = true;
					}
					}
					
				
					// The row stays unless both files are gone, so the listing keeps showing a
					// file whose data could not be removed.
					if(currRes)
					{
						//删除数据库记录
						nCommand = new SqlCommand("delete from "+dirinfo.fileInfoTableName+" where FileMd5Id=@FileMd5Id",conn);
						nCommand.Parameters.AddWithValue("@FileMd5Id",strFileMd5ID);
						// Exactly one deleted row counts as success; any other count leaves the
						// database failure message.
						conn.Open();
						//执行操作
						
						if(nCommand.ExecuteNonQuery()==1) 
							isOKDelete = true;
						else
							strErrorInfo = "删除数据库记录失败.";
						//关闭数据库连接
						conn.Close();
					}
				

				
					if(isOKDelete)
						strErrorInfo = "执行操作成功.";
				}
				else
				{//数据库中没有该FileMd5Id
					strErrorInfo = strErrorInfo+"数据库中没有该FileMd5Id:"+HttpUtility.HtmlEncode(strFileMd5ID)+"\n";
				}
				
				Response.Write(strErrorInfo);
	
			}

			catch(Exception nex)
			{
				// A failure can happen after the connection was opened for the delete, so it is
				// closed here too.
				conn.Close();
				Response.Write("错误:\n"+strErrorInfo+"\n"+nex.Message+"\n");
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
