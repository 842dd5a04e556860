/*
 * Named string constants for the storage kinds: database, file system, upload service.
 */
namespace Allabex.Smev3Producer.Addin
{
    public class StorageType
    {
        public static readonly string Database = "Database";
        public static readonly string FileSystem = "FileSystem";
        public static string UploadService="UploadService";
    }
}
