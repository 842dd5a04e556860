/*
 * Checks a channel's settings and throws a ChannelSettingsException carrying the offending setting
 * key at the first failed check. The constructor keeps the message service and channel info.
 * ValidateSettings builds ServiceChannelSettings from the channel properties, then checks the
 * certificate numbers, the producer channel and the optional S3 settings, in that order.
 */
using System;

namespace Allabex.Smev3Producer.Addin
{
    public class SettingsValidator
    {
        private RemoteMessaging.Services.IMessageService messageService;
        private RemoteMessaging.Services.Channels.ChannelInfo channelInfo;

        public SettingsValidator(RemoteMessaging.Services.IMessageService messageService, RemoteMessaging.Services.Channels.ChannelInfo channelInfo)
        {
            this.messageService = messageService;
            this.channelInfo = channelInfo;
        }

        public void ValidateSettings()
        {
            var settings = new ServiceChannelSettings(channelInfo.Properties);
            string[] certificateIdList=null;

            if (String.IsNullOrWhiteSpace(settings.CertNumber))
                throw new RemoteMessaging.Services.Channels.ChannelSettingsException("Не указан серийный номер сертификата. ", "SMEV3PROD.CERT_NUMBER");

            // Each ';'-separated entry must match the pattern. For example, "AB12; CD34" gives
            // "AB12" and " CD34", and both pass because spaces are allowed. An empty entry, as
            // from "AB12;;CD34" or a trailing ';', fails because the pattern needs at least one
            // character.
            certificateIdList = settings.CertNumber.Split(';');
            foreach (var certItem in certificateIdList)
                if (!System.Text.RegularExpressions.Regex.IsMatch(certItem, "^[A-Za-z0-9; ]+$"))
                    throw new RemoteMessaging.Services.Channels.ChannelSettingsException(string.Format("Номер сертификата {0} содержит недопустимые символы", certItem), "SMEV3PROD.CERT_NUMBER");

            // The producer must name a channel that exists and must differ from this channel's own
            // address, ignoring case.
            var producerChannel = messageService.ChannelManager.FindChannel(settings.Producer);
            if (producerChannel == null)
                throw new RemoteMessaging.Services.Channels.ChannelSettingsException(string.Format("Канал {0}, указанный в настройке, не найден.", settings.Producer), "SMEV3PROD.CHANNEL");
            if (settings.Producer.Equals(channelInfo.VirtAddress, StringComparison.OrdinalIgnoreCase))
                throw new RemoteMessaging.Services.Channels.ChannelSettingsException("Значение настройки не должно совпадать с адресом самого канала: " + channelInfo.VirtAddress + ".", "SMEV3PROD.CHANNEL");

            // The S3 checks run only when a URL is set. The URL must then end with '/', and the
            // login and password must not be blank.
            if (!string.IsNullOrWhiteSpace(settings.HttpS3Url))
            {
                if (settings.HttpS3Url.EndsWith("/"))
                {
                    if (string.IsNullOrWhiteSpace(settings.HttpS3Login))
                        throw new RemoteMessaging.Services.Channels.ChannelSettingsException("Не указан логин HttpS3.", "SMEV3PROD.HTTPS3.LOGIN");
                    if (string.IsNullOrWhiteSpace(settings.HttpS3Password))
                        throw new RemoteMessaging.Services.Channels.ChannelSettingsException("Не указан пароль HttpS3.", "SMEV3PROD.HTTPS3.PASSWORD");
                }
                else
                {
                    throw new RemoteMessaging.Services.Channels.ChannelSettingsException("URL адрес S3 хранилища не содержит '/' на конце", "SMEV3PROD.HTTPS3.URL");
                }
            }
        }
    }
}
