/*
 * Holds a referenced file's identifier, hash, MIME type and signature as plain strings, with no
 * parsing or checks.
 */
namespace Allabex.Smev3Producer.Addin
{
    public class RefAttachmentHeader
    {
        public string FileUuid { get; set; }
        public string FileHash { get; set; }

        public string FileMime { get; set; }

        public string FileSign { get; set; }
    }
}
