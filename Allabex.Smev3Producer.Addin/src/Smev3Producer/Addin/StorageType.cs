namespace Smev3Producer.Addin
{
	/// <summary>
	/// Тип хранилища.
	/// </summary>
	public class StorageType
	{
		/// <summary>
		/// База данных
		/// </summary>
		public static readonly string Database = "Database";

		/// <summary>
		/// Файловая система
		/// </summary>
		public static readonly string FileSystem = "FileSystem";

		/// <summary>
		/// Файловая система управляемая сервисом
		/// </summary>
		public static string UploadService = "UploadService";
	}
}
