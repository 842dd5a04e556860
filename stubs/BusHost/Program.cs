// Stand-in for the message bus host program: starts the channels named in a settings file.
namespace Allabex.RemoteMessaging.Host
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
