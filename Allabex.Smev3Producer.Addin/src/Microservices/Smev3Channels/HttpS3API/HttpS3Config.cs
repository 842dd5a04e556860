/*
 * S3 client settings plus login and password, with trailing slashes stripped from the service URL.
 */
using Amazon.S3;

namespace Microservices.Smev3Channels.HttpS3API
{
    public class HttpS3Config : AmazonS3Config
    {
        /// <summary>
        /// The setter is a hiding `new` member, so it runs only when set through an HttpS3Config
        /// reference.
        /// </summary>
        public new string ServiceURL
        {
            get { return base.ServiceURL; }
            set { base.ServiceURL = value.TrimEnd('/'); }
        }

        public string Login { get; set; }
        public string Password { get; set; }
    }
}
