/*
 * Names a readme file, by default the relative path Readme.rtf, and returns its whole contents as
 * one string through File.ReadAllText.
 */
namespace Allabex.RemoteMessaging.Setup
{
    using System.IO;


    public class ReadmeConfig
    {
        public ReadmeConfig()
        {
            ReadmeFile = "Readme.rtf";
        }

        public string ReadmeFile
        {
            get;
            set;
        }

        public string ReadReadmeFile()
        {
            return File.ReadAllText(ReadmeFile);
        }
    }
}
