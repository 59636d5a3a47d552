/*
 * Stores one block of an upload sent as a POST. It takes the block from the multipart field
 * NTKO_LF_BLOCK, writes it into the temporary data file at that block's offset and records the
 * block's length in the status file. Both files must already exist, as QueryFileStatus creates
 * them; this page never starts an upload. File names follow the same rule as the other upload
 * pages, and the reply is a success text or an error text.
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
	/// SaveFileBlocks 的摘要说明。
	/// </summary>
	public class SaveFileBlocks : System.Web.UI.Page
	{
		/*  文件块部分上传请求过程:
		 *  1. POST请求,并将文件数据作为相应的输入流;
		 *  2. 相应的请求变量包括:
		 *    * NTKOLF_FileOriginalName : 文件原始文件名, 文件名不应该包含路径
		 *    * NTKOLF_FileBlockSeqNo  : 文件块编号,从0开始编号
		 *    * NTKOLF_FileMd5ID       : 文件MD5编码
		 *    * 文件输入流应该包含能够按照input的格式进用其获取相应的文件数据
		 */

	
		private void Page_Load(object sender, System.EventArgs e)
		{
			string strServerResult = "";
			string strFileOriginalName = "";
			string strFileMd5ID	= "";
			string currFileName = "";//临时使用的文件名
			string currUploadInfoFileName = "";//状态标记文件对应的文件名
			string strFilePath	= "";
			string strUploadInfoFilePath = "";
			string strFileRealPrefix = "";//文件名前缀
			string strFileRealPostfix = "";//文件名后缀

			byte[] currFileContent = null;//当前文件块内容
			byte[] currUploadedFlag = null;//当前文件块的状态标记

			// 特殊情况最后一块小于blockSize 没关系 我们将精确取出该块的长度.
			
			int blockSize	= 0;//发送来的文件块中相应的长度.

			int currFileBlockIndex = 0;

			bool oRet = true;

			int stringDotIndex;
			// POST数据输入流为文件的数据块.
		
			strFileMd5ID		=(Request["NTKOLF_FileMd5ID"]==null)?"":Request["NTKOLF_FileMd5ID"].ToString();
			strFileOriginalName	=(Request["NTKOLF_FileOriginalName"]==null)?"":Request["NTKOLF_FileOriginalName"].ToString();
			// A missing block number becomes -1, which the parameter check rejects; numbering
			// starts at 0.
			currFileBlockIndex	=(Request["NTKOLF_FileBlockSeqNo"]==null)?-1:Convert.ToInt32(Request["NTKOLF_FileBlockSeqNo"]);
			
		
			HttpFileCollection Files = Request.Files;

			HttpPostedFile OnePostFile = null;

			for(int i = 0; i < Files.Count; i++)
			{
				// The field name is compared case-insensitively and only the first match is used;
				// its length becomes blockSize, so an empty part counts as missing.
				if(Files.GetKey(i).ToUpper()=="NTKO_LF_BLOCK")
				{
					OnePostFile = Files[i];
					blockSize =OnePostFile.ContentLength;
					break;
				}
			}


			
			stringDotIndex = strFileOriginalName.LastIndexOf(".");

			if(-1 != stringDotIndex)
			{
				strFileRealPostfix = strFileOriginalName.Substring(stringDotIndex);
				strFileRealPrefix = strFileOriginalName.Substring(0,stringDotIndex);
			}
			else
			{
				strFileRealPostfix = "";
				strFileRealPrefix = strFileOriginalName;
			}
			
			currFileName = strFileRealPrefix+	strFileMd5ID+strFileRealPostfix+dirinfo.NTKOLF_TempExt;
			currUploadInfoFileName = strFileRealPrefix+	strFileMd5ID+strFileRealPostfix+dirinfo.NTKOLF_UploadInfoFileExt;
			
			
			strFilePath			=dirinfo.filePathRootDir+currFileName;
			strUploadInfoFilePath=dirinfo.filePathRootDir+currUploadInfoFileName;

		

			//检查请求参数
			if(strFileMd5ID=="" || strFileOriginalName=="" || blockSize==0 || currFileBlockIndex==-1 || OnePostFile==null || oRet==false || !IsPlainFileName(strFileMd5ID) || !IsPlainFileName(strFileOriginalName))
			{
				strServerResult +="文件信息错误!\n";
				Response.Write("错误:"+strServerResult+"\n");
			}
			else
			{
				//取文件块中的数据
				//文件块中的数据长度就是blockSize或者小于blockSize,其中blockSize的值在客户端确定
				currFileContent = new Byte[blockSize];
				// The status entry is the block's own length as a 4-byte integer, so a stored
				// block has a nonzero entry; FormCSharp sums these lengths for progress and
				// QueryFileStatus lists the nonzero ones.
				currUploadedFlag= BitConverter.GetBytes(blockSize);
				
				OnePostFile.InputStream.Read(currFileContent,0,blockSize);
					
				// Both files must already exist, so FileMode.OpenOrCreate below never gets to
				// create one.
				if(File.Exists(strFilePath) && File.Exists(strUploadInfoFilePath))
				{
					// FileShare.Write lets other block requests for the same upload open these
					// files for writing at the same time.
					FileStream currFileStream	=   new FileStream(strFilePath,FileMode.OpenOrCreate,FileAccess.Write,FileShare.Write);
					FileStream uploadingInfoFS	=   null;
						
					try
					{
						// Data goes at index times the fixed NTKOLF_BLOCKSIZE rather than times
						// blockSize, so a shorter last block still lands in place: block 2 starts
						// at 2 × 131072 = 262144 bytes, and its status entry at byte 8.
						uploadingInfoFS	=   new FileStream(strUploadInfoFilePath,FileMode.OpenOrCreate,FileAccess.Write,FileShare.Write);
						//写文件
						currFileStream.Seek(dirinfo.NTKOLF_BLOCKSIZE*currFileBlockIndex,SeekOrigin.Begin);
						currFileStream.Write(currFileContent,0,blockSize);

						currFileStream.Flush();

						//写状态信息
						//写入状态标记
						uploadingInfoFS.Seek(currFileBlockIndex*4,SeekOrigin.Begin);
						// The status entry is written only after the data write and flush, so a
						// block whose data write throws gets no entry.
						uploadingInfoFS.Write(currUploadedFlag,0,4);
						uploadingInfoFS.Flush();
							
						oRet = true;
					}
					catch(Exception wfex)
					{
						oRet = false;
						strServerResult +="写入文件失败:\n"+wfex.Message+"\n";
					}
					finally
					{//关闭文件
						if(uploadingInfoFS!=null)
							uploadingInfoFS.Close();
						currFileStream.Close();
						OnePostFile = null;
					}
				}
				else
				{//文件打开失败
					oRet = false;
					strServerResult +="上传文件或状态信息文件不存在:\n";
				}
				
				
				if(oRet)
					Response.Write("处理成功结束.");
				else
				{
					Response.Write("文件保存失败:\n"+strFilePath+"\n"+strUploadInfoFilePath+"\n"+strServerResult);
					// Response.End stops the page once the failure text, with both file paths, has
					// been written.
					Response.End();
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
