using System.Configuration;

namespace cyravan
{
	/// <summary>
	/// Summary description for dirinfo.
	/// </summary>
	public class dirinfo
	{
		public dirinfo()
		{
		}
		/// <summary>
		/// File names are appended directly to this value, so the setting must end with a directory
		/// separator.
		/// </summary>
		public static string filePathRootDir =(ConfigurationSettings.AppSettings["filePathRootDir"]);//文件存放的相对目录

		//表名
		public static string fileInfoTableName =	"lfilesinfo";
	
		/// <summary>
		/// 上传控件特定的定义
		/// </summary>
		public static string NTKOLF_UploadInfoFileExt=	".uif";//文件状态记录文件后缀
		public static string NTKOLF_TempExt="."+"~tmp!";
		/// <summary>
		/// Block size is 131072 bytes. Clients must split files into blocks of this size, since
		/// block offsets are computed from it.
		/// </summary>
		public static long NTKOLF_BLOCKSIZE =131072;
		
		public static string errorMessage="";
	}
}
