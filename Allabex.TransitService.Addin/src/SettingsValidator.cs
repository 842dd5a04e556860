/*
 * Pairs a message service with a channel description, both supplied once through the constructor
 * and kept in private fields for the settings validation call.
 */
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Technical.Addins;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Technical;
using Allabex.RemoteMessaging.Messages;

using Allabex.RemoteMessaging.Technical.Logging;

using System.Xml.Serialization;



using System.Security.Cryptography;


using System.Web;


using System.Security.Cryptography.X509Certificates;




namespace Allabex.TransitService.Addin {
	public class SettingsValidator {
		private IMessageService messageService;
		private ChannelInfo channelInfo;

		/// <summary>
		/// Stores both arguments exactly as given, with no null check, so a null argument reaches
		/// its field unchanged.
		/// </summary>
		public SettingsValidator(IMessageService messageService, ChannelInfo channelInfo) {
			this.messageService = messageService;
			this.channelInfo = channelInfo;
		}

		public void ValidateSettings() {

		}
	}
}
