/*
 * Answers the client's first query for an upload and prepares the upload on the server. For an ID
 * with no database row it inserts one and creates the empty temporary data file and block status
 * file that SaveFileBlocks later writes into, then replies NTKOLF_FileExist=false. For a known ID
 * it replies whether the upload finished and, if not, which block indices the status file marks as
 * stored, so the client can resume. The reply is query-string-like text, or an error text
 * beginning with 错误.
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
	/// QueryFileStatus 的摘要说明。
	/// </summary>
	public class QueryFileStatus : System.Web.UI.Page
	{
		/* 取文件的状态. 客户端请求时应当包含以下变量: 
		 *  
		 * NTKOLF_FileMd5ID : 文件唯一标示
		 * NTKOLF_FileSize: 文件大小
		 * NTKOLF_FileOriginalName : 文件原始名字
		 */

		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			Response.Cache.SetNoStore();
			//设置文档类型
			Response.AddHeader("pragma","no-cache");
			Response.AddHeader("Cache-Control","no-store, must-revalidate");

		

			string strServerResult	= "";//服务器端返回结果
			string rstResultHtml	=	"";//成功状态返回内容
			string strFilePath		=	"";//临时文件路径
			string strFileMd5ID		=	"";//文件md5编号

			string strUploadInfFilePath = "";//记录文件路径
			string strUploadInfFileName ="";//记录文件名

			string strFileOriginalName = "";//原始文件名
			string strFileName				=	"";//临时文件名

			string strFileRealPrefix = "";//真实的文件名的前缀
			string strFileRealPostfix = "";
			int stringDotIndex = 0;

		
			long fileSize = 0;//文件大小

			bool isFileNew = true;//文件是否新文件标志
			bool finished = false;//文件是否已经传输完毕标志
			bool oRet = false;//最后是否成功的标示
		
			strFileMd5ID	=	Request["NTKOLF_FileMd5ID"];
			strFileOriginalName	=	Request["NTKOLF_FileOriginalName"];
			// A missing size counts as 0, which the check below rejects like a missing or empty
			// name or ID.
			fileSize		=	(Request["NTKOLF_FileSize"]==null)?0:Convert.ToInt64(Request["NTKOLF_FileSize"]);
			
			//参数判断,不成功直接返回错误
			if(strFileMd5ID==null || strFileOriginalName==null || strFileMd5ID=="" || strFileOriginalName=="" || fileSize==0 || !IsPlainFileName(strFileMd5ID) || !IsPlainFileName(strFileOriginalName))
			{
				strServerResult	= "获取文件信息失败.";
				Response.Write("错误:\n"+strServerResult+"\n");
			}
			else
			{
				//分离文件名的前缀和后缀
				stringDotIndex = strFileOriginalName.LastIndexOf(".");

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
				// Same naming rule as the other upload pages: report.doc with ID abc gives
				// reportabc.doc.~tmp! and reportabc.doc.uif, and the temporary name is what a new
				// row stores in FileName until FinishedUpLoad replaces it.
				strFileName		=	strFileRealPrefix+strFileMd5ID+strFileRealPostfix+dirinfo.NTKOLF_TempExt;
				strUploadInfFileName =  strFileRealPrefix+strFileMd5ID+strFileRealPostfix+dirinfo.NTKOLF_UploadInfoFileExt;//数据库记录的文件名.
				strFilePath		=	dirinfo.filePathRootDir+strFileName;
				strUploadInfFilePath =dirinfo.filePathRootDir+strUploadInfFileName;
				
					
				//构造数据库连接
				//取连接
				SqlConnection conn = (SqlConnection)Session["conn"];

				SqlCommand nCommand = new SqlCommand();
				SqlDataReader nDataReader = null; 

				

				// The table is named directly here while the insert below uses
				// dirinfo.fileInfoTableName, so lookup and insert agree only while both name the
				// same table.
				nCommand.CommandText = "select * from lfilesinfo where FileMd5Id=@FileMd5Id";
				nCommand.Parameters.AddWithValue("@FileMd5Id",strFileMd5ID);
			
				nCommand.Connection = conn;
			
				try
				{
					//打开连接
					conn.Open();	
					//执行合适的命令
					nDataReader = nCommand.ExecuteReader();
				
					//判断是否存在相应的sql纪录,没有的话创建文件
					if(nDataReader.HasRows) 
						isFileNew = false;
					else
						isFileNew = true;
					
				
					
				
					if(isFileNew)
					{//文件是新文件

						//返回内容的指定格式: 是否有部分文件(是否为新文件)，是否已经传输完毕 也是文件块的检查基本单位
						rstResultHtml = "NTKOLF_FileExist=false";
						
						// The reader must be closed before the insert, because a SqlConnection
						// without multiple active result sets cannot run a second command while a
						// reader is open; the insert reuses nCommand, so its @FileMd5Id parameter
						// stays and only the other values are added.
						nDataReader.Close();
						//在数据库中插入该文件记录
						nCommand.CommandText = "insert into "+dirinfo.fileInfoTableName+" (FileMd5Id,FileOriginalName,FileSize,IsFinished,CreateTime,FileName,UploadInfoFileName)"+
							"values(@FileMd5Id,@FileOriginalName,@FileSize,0,getdate(),@FileName,@UploadInfoFileName)";
						nCommand.Parameters.AddWithValue("@FileOriginalName",strFileOriginalName);
						nCommand.Parameters.AddWithValue("@FileSize",fileSize);
						nCommand.Parameters.AddWithValue("@FileName",strFileName);
						nCommand.Parameters.AddWithValue("@UploadInfoFileName",strUploadInfFileName);
						
					
						if(nCommand.ExecuteNonQuery()==1) 
						{
							try
							{
								//创建文件
								File.Create(strFilePath).Close();
								// Both files start empty; SaveFileBlocks writes at block offsets
								// past their end and refuses to write unless both exist.
								File.Create(strUploadInfFilePath).Close();
								
								if(File.Exists(strFilePath) && File.Exists(strUploadInfFilePath))
									oRet = true;
								else  
								{
									oRet = false;
									strServerResult +="文件创建失败:\n"+strFilePath+"\n"+strUploadInfFilePath+"\n";
								}
							}
							catch(Exception fileex)
							{
								oRet = false;
								strServerResult +="文件时错误:\n"+strFilePath+"\n"+strUploadInfFilePath+"\n错误信息:\n"+fileex.Message+"\n";
							}
							
						}
						else 
						{
							oRet = false;
							strServerResult +="插入数据库记录失败:\n"+nCommand.CommandText+"\n";
						}
					}
					else
					{//文件已经存在
						bool isFirstExist=true;
						nDataReader.Read();
						// Values are read by position from select *, index 6 as UploadInfoFileName
						// and 3 as IsFinished, the places those columns take in the insert's
						// column list, so the table must keep that column order.
						strUploadInfFileName	=	nDataReader.GetValue(6).ToString();
						finished				=	(bool)nDataReader.GetValue(3);
						strUploadInfFilePath=dirinfo.filePathRootDir+strUploadInfFileName;
						nDataReader.Close();

						//返回内容的指定格式: 是否有部分文件(是否为新文件)，是否已经传输完毕 也是文件块的检查基本单位
						rstResultHtml = "NTKOLF_FileExist=true&NTKOLF_FileFinished="+finished;

						// bool.ToString gives True or False, so the reply reads e.g.
						// NTKOLF_FileExist=true&NTKOLF_FileFinished=False, and only an unfinished
						// upload gets the list of stored blocks appended.
						if(!finished)
						{//文件只有部分,需要决定是否要从服务器上获取部分文件
							rstResultHtml+="&NTKOLF_ExistFileParts=";

							if(File.Exists(strUploadInfFilePath))
							{
								try
								{
									//打开文件
									FileStream fs   =  File.OpenRead(strUploadInfFilePath); 
									BinaryReader  br =new BinaryReader(fs);

									//状态文件最后不足4个字节的部分没有写完, 不计算
									try
									{
										// Each 4-byte entry with a nonzero value marks block i as
										// stored; entries 131072, 0, 131072, 5000 give
										// NTKOLF_ExistFileParts=0,2,3. isFirstExist keeps the
										// comma off the first index, and an empty status file
										// leaves the list empty.
										for(int i=0;i!=fs.Length/4;i++)
											if(br.ReadInt32()!=0)
												if(isFirstExist)
												{
													rstResultHtml+=Convert.ToString(i);
													isFirstExist = false;
												}
												else
													rstResultHtml+=","+Convert.ToString(i);
									}
									finally
									{
										//关闭状态文件
										br.Close();
										fs.Close();
									}
									oRet = true;
								}
								catch(Exception readex)
								{
									strServerResult +="读取文件状态信息失败:\n"+readex.Message+"\n";
									oRet = false;
								}
							}
							else
							{//状态文件没有发现.
								// A known unfinished upload whose status file is gone is reported
								// as an error, not set up again.
								oRet = false;
								strServerResult +="状态信息文件不存在:\n"+strUploadInfFilePath;
							}
						}
						else
						{
							oRet = true;
						}
					}
					
				}
				catch(Exception sqlex)
				{
					oRet = false;
					strServerResult +="sql异常:\n"+nCommand.CommandText+"\n"+sqlex.Message;
				}
				finally
				{
					// The reply is written in finally, so the client gets either the result or the
					// collected error text even when the database or file work throws.
					conn.Close();

					if(oRet)
						Response.Write(rstResultHtml);
					else
						Response.Write("错误:\n"+strServerResult+"\n");

				}
				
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
