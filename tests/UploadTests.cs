using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace cyravan.Tests
{
	/// <summary>
	/// 通过 HTTP 测试 make test 启动的站点, 像上传控件和浏览器那样请求各个页面.
	/// </summary>
	public class UploadTests
	{
		/// <summary>
		/// Block n starts at n * BlockSize; a file of 2 * BlockSize + 1000 bytes has blocks 0, 1
		/// and 2, the last holding 1000 bytes.
		/// </summary>
		private const int BlockSize = 131072;
		private static readonly string uploadDir = Environment.GetEnvironmentVariable("UPLOAD_DIR");
		private readonly HttpClient client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };

		/// <summary>
		/// 32 hex digits without hyphens, the same shape as an MD5 hex string; a fresh value per
		/// test keeps its records and files apart from every other test and run.
		/// </summary>
		private static string NewMd5ID()
		{
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// Seeding with the length makes equal lengths give equal bytes on every run.
		/// </summary>
		private static byte[] NewContent(int length)
		{
			byte[] content = new byte[length];
			new Random(length).NextBytes(content);
			return content;
		}

		/// <summary>
		/// Only the file name is escaped; the id and size go into the query as they are.
		/// </summary>
		private Task<string> Query(string strFileMd5ID, string strFileName, long fileSize)
		{
			return client.GetStringAsync("QueryFileStatus.aspx?NTKOLF_FileMd5ID=" + strFileMd5ID + "&NTKOLF_FileOriginalName=" + Uri.EscapeDataString(strFileName) + "&NTKOLF_FileSize=" + fileSize);
		}

		/// <summary>
		/// Sends min(BlockSize, remaining) bytes from the block's offset, e.g. block 2 of 2 *
		/// 131072 + 1000 bytes starts at 262144 and carries 1000 bytes; the body is returned
		/// whatever the status code.
		/// </summary>
		private async Task<string> PostBlock(string strFileMd5ID, string strFileName, byte[] content, int blockSeqNo)
		{
			int offset = blockSeqNo * BlockSize;
			MultipartFormDataContent form = new MultipartFormDataContent();
			form.Add(new StringContent(strFileMd5ID), "NTKOLF_FileMd5ID");
			form.Add(new StringContent(strFileName), "NTKOLF_FileOriginalName");
			form.Add(new StringContent(blockSeqNo.ToString()), "NTKOLF_FileBlockSeqNo");
			form.Add(new ByteArrayContent(content, offset, Math.Min(BlockSize, content.Length - offset)), "NTKO_LF_BLOCK", "block");
			HttpResponseMessage response = await client.PostAsync("Sliceupload.aspx", form);
			return await response.Content.ReadAsStringAsync();
		}

		// 文件列表中该文件的一行, 没有时为 null
		private async Task<string> ListRow(string strFileMd5ID)
		{
			string html = await client.GetStringAsync("FormCSharp.aspx");
			// Splitting at </tr> leaves one row per piece; the closing quote in the match keeps a
			// longer id with the same prefix from matching, and SingleOrDefault throws if two rows
			// match.
			return html.Split("</tr>").SingleOrDefault(row => row.Contains("FileMd5ID=" + strFileMd5ID + "\""));
		}

		[Fact]
		public async Task QueryFileStatus_TellsNewFileThenItsStoredBlocks()
		{
			string strFileMd5ID = NewMd5ID();
			byte[] content = NewContent(2 * BlockSize + 1000);

			Assert.Equal("NTKOLF_FileExist=false", await Query(strFileMd5ID, "query.bin", content.Length));
			await PostBlock(strFileMd5ID, "query.bin", content, 2);
			await PostBlock(strFileMd5ID, "query.bin", content, 0);

			// Blocks arrived as 2 then 0, but the parts are reported in ascending order.
			Assert.Equal("NTKOLF_FileExist=true&NTKOLF_FileFinished=False&NTKOLF_ExistFileParts=0,2", await Query(strFileMd5ID, "query.bin", content.Length));
			// 状态文件最后没有写完的不足4个字节不算
			File.AppendAllBytes(Path.Combine(uploadDir, "query" + strFileMd5ID + ".bin.uif"), new byte[2]);
			// The status file is named name stem + id + extension + ".uif".
			Assert.Equal("NTKOLF_FileExist=true&NTKOLF_FileFinished=False&NTKOLF_ExistFileParts=0,2", await Query(strFileMd5ID, "query.bin", content.Length));
		}

		[Fact]
		public async Task BlocksOutOfOrder_FinishedFileDownloadsAsUploaded()
		{
			string strFileMd5ID = NewMd5ID();
			byte[] content = NewContent(2 * BlockSize + 1000);
			// The space and quotes check each escaping: html in the list, a javascript string in
			// the delete link, a URL in the download link.
			string strFileName = "my \"whole\".bin";
			await Query(strFileMd5ID, strFileName, content.Length);

			foreach (int blockSeqNo in new[] { 2, 0, 1 })
				Assert.Equal("处理成功结束.", await PostBlock(strFileMd5ID, strFileName, content, blockSeqNo));
			Assert.Equal("上传成功!", await client.GetStringAsync("FinishedUpLoad.aspx?NTKOLF_FileMd5ID=" + strFileMd5ID + "&NTKOLF_FileOriginalName=" + Uri.EscapeDataString(strFileName)));

			// 文件名在列表中按 html 显示, 在删除链接中是 javascript 字符串
			string row = await ListRow(strFileMd5ID);
			// A space shows as '+' and quotes as &quot;; the delete link puts a backslash before
			// each &quot;.
			Assert.Contains("<td>my+&quot;whole&quot;.bin</td>", row);
			Assert.Contains("<td>100%</td>", row);
			Assert.Contains(",\"my+\\&quot;whole\\&quot;.bin\",450,200);>删除", row);
			string link = Regex.Match(row, @"href=(\S+) target=_blank>下载").Groups[1].Value;
			// The link is relative with a backslash, the name percent-encoded and the id placed
			// before the extension.
			Assert.Equal(@"uploadfiles\my%20%22whole%22" + strFileMd5ID + ".bin", link);
			Assert.Equal(content, await client.GetByteArrayAsync(link));
		}

		[Fact]
		public async Task FileList_ShowsProgressOfUnfinishedFile()
		{
			string strFileMd5ID = NewMd5ID();
			// 4 * 131072 bytes shows as 512kb; one of four blocks stored gives 25%.
			byte[] content = NewContent(4 * BlockSize);
			await Query(strFileMd5ID, "half.bin", content.Length);
			await PostBlock(strFileMd5ID, "half.bin", content, 3);

			string row = await ListRow(strFileMd5ID);
			Assert.Contains("<td>half.bin</td><td>512kb</td><td>25%</td>", row);
			// An unfinished file has no download link.
			Assert.DoesNotContain("下载", row);
			// 状态文件最后没有写完的不足4个字节不算
			File.AppendAllBytes(Path.Combine(uploadDir, "half" + strFileMd5ID + ".bin.uif"), new byte[2]);
			Assert.Contains("<td>25%</td>", await ListRow(strFileMd5ID));
		}

		[Fact]
		public async Task DeleteFileUI_LinksToDeleteFile()
		{
			string html = await client.GetStringAsync("DeleteFileUI.aspx?FileMd5ID=abc");

			Assert.Contains("href=\"DeleteFile.aspx?FileMd5ID=abc\"", html);
			// R%26D reaches the page as R&D and is encoded again in the link.
			Assert.Contains("href=\"DeleteFile.aspx?FileMd5ID=R%26D\"", await client.GetStringAsync("DeleteFileUI.aspx?FileMd5ID=R%26D"));
		}

		[Fact]
		public async Task DeleteFile_RemovesRecordAndFiles()
		{
			string strFileMd5ID = NewMd5ID();
			byte[] content = NewContent(1000);
			await Query(strFileMd5ID, "gone.bin", content.Length);
			await PostBlock(strFileMd5ID, "gone.bin", content, 0);
			Assert.NotEmpty(Directory.GetFiles(uploadDir, "gone" + strFileMd5ID + "*"));

			Assert.Equal("执行操作成功.", await client.GetStringAsync("DeleteFile.aspx?FileMd5ID=" + strFileMd5ID));

			Assert.Null(await ListRow(strFileMd5ID));
			Assert.Empty(Directory.GetFiles(uploadDir, "gone" + strFileMd5ID + "*"));
			// A second delete reports the id as missing, echoed HTML-encoded as R&amp;D.
			Assert.Equal("数据库中没有该FileMd5Id:" + strFileMd5ID + "\n", await client.GetStringAsync("DeleteFile.aspx?FileMd5ID=" + strFileMd5ID));
			Assert.Equal("数据库中没有该FileMd5Id:R&amp;D\n", await client.GetStringAsync("DeleteFile.aspx?FileMd5ID=R%26D"));
		}

		[Fact]
		public async Task FileList_WhenItFails_ShowsErrorMessage()
		{
			string strFileMd5ID = NewMd5ID();
			await Query(strFileMd5ID, "R&D.bin", 1000);
			// 状态文件换成不能打开的 socket 文件, 列表读取时出错
			string strUploadInfoFilePath = Path.Combine(uploadDir, "R&D" + strFileMd5ID + ".bin.uif");
			File.Delete(strUploadInfoFilePath);
			using Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
			// Bind creates a socket file at the status file's path, so the site's attempt to open
			// it as a file fails.
			socket.Bind(new UnixDomainSocketEndPoint(strUploadInfoFilePath));
			try
			{
				HttpResponseMessage response = await client.GetAsync("FormCSharp.aspx");

				// HttpClient follows redirects, so the final request URI shows the site sent the
				// browser to ErrorMessage.aspx.
				Assert.Equal("/ErrorMessage.aspx", response.RequestMessage.RequestUri.AbsolutePath);
				string html = await response.Content.ReadAsStringAsync();
				Assert.Contains("R&amp;D" + strFileMd5ID + ".bin.uif", html);
				Assert.Contains("cyravan.WebForm1.getFilesInfo", html);
			}
			finally
			{
				// Deleting the record afterwards keeps later list reads in other tests from
				// hitting the same error.
				await client.GetStringAsync("DeleteFile.aspx?FileMd5ID=" + strFileMd5ID);
			}
		}

		[Fact]
		public async Task MissingParameters_AreRefused()
		{
			// A query without name and size is refused with a message.
			Assert.Contains("获取文件信息失败.", await client.GetStringAsync("QueryFileStatus.aspx?NTKOLF_FileMd5ID=abc"));

			MultipartFormDataContent form = new MultipartFormDataContent();
			form.Add(new StringContent("abc"), "NTKOLF_FileMd5ID");
			form.Add(new StringContent("abc.bin"), "NTKOLF_FileOriginalName");
			form.Add(new StringContent("0"), "NTKOLF_FileBlockSeqNo");
			HttpResponseMessage sliceResponse = await client.PostAsync("Sliceupload.aspx", form);
			// A post with no block part is refused.
			Assert.Contains("文件信息错误!", await sliceResponse.Content.ReadAsStringAsync());

			HttpResponseMessage finishResponse = await client.GetAsync("FinishedUpLoad.aspx?NTKOLF_FileMd5ID=abc");
			// Finishing without a file name gives status 500 rather than a message.
			Assert.Equal(HttpStatusCode.InternalServerError, finishResponse.StatusCode);
		}
	}
}
