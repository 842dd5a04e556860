/*
 * Plain settable holder for one attachment's content id, file name, MIME type, PKCS7 signature and
 * content bytes.
 */
namespace Allabex.Smev3Producer.Addin
{
    public class AttachmentHeader
    {
        public string ContentId { get; set; }

        public string FileName { get; set; }

        public string MimeType { get; set; }
        public string SignaturePkcs7 { get; set; }

        public byte[] ContentObject { get; set; }
    }
}
