// Stand-in for a channel of the bus that an add-in hands messages to (for example the producer
// channel of the SMEV3 producer add-in 007): it keeps each message it is given and answers none;
// the host writes the message to the out folder. Hosted as type FOLDER from BusHost.exe itself.
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;

namespace Allabex.RemoteMessaging.Host
{
    [ChannelDescription("FOLDER", typeof(FolderChannel), Comment = "Канал, принимающий сообщения в папку out")]
    public sealed class FolderChannelDescription { }

    public class FolderChannel : WebappRutimeBase
    {
        public FolderChannel(IMessageService service, ChannelHostBase host) : base(service, host) { }

        public override void Open() => IsOpened = true;
    }
}
