// ReSharper disable once CheckNamespace
namespace Smev3Producer.Addin
{
	/// <summary>
	/// Прикреплённый файл к сообщению или обрдеру ошибок.
	/// </summary>
	public class RefAttachmentHeader
	{
		/// <summary>
		/// Plain holder for a file's UUID, hash, MIME type and signature. Values are not checked
		/// when set.
		/// </summary>
		private string fileUuid;
		private string fileHash;
		private string fileMime;
		private string fileSign;
		public string FileUuid
		{
			get { return fileUuid; }
			set { fileUuid = value; }
		}

		public string FileHash
		{
			get { return fileHash; }
			set { fileHash = value; }
		}

		public string FileMime
		{
			get { return fileMime; }
			set { fileMime = value; }
		}

		public string FileSign
		{
			get { return fileSign; }
			set { fileSign = value; }
		}
	}
}
