namespace Allabex.RemoteMessaging.Setup.Properties
{
    using System.Drawing;
    using System.IO;


    /// <summary>
    /// Картинки программ установки; оба файла - пустые заглушки.
    /// </summary>
    public static class Resources
    {
        public static Icon Setup16x16Icon
        {
            get { return new Icon(Read("Setup16x16.ico")); }
        }

        public static Image Setup48x48Image
        {
            get { return Image.FromStream(Read("Setup48x48.png")); }
        }

        private static Stream Read(string name)
        {
            return typeof(Resources).Assembly.GetManifestResourceStream(name);
        }
    }
}
