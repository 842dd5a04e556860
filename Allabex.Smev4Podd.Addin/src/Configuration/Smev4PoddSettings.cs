/*
 * Exposes the SMEV4PODD channel's typed settings. Each property looks up a named channel property
 * through the base class, which is built with the SMEV4PODD. tag prefix, and parses it with a
 * fallback default. DEFAULT_PROPERTIES is the JSON-like property list that
 * ServiceChannelDescription splices into its channel attribute, so names and defaults there should
 * stay in step with the keys read here.
 */
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Channels;
using System;
using System.Collections.Generic;

namespace Allabex.Smev4Podd.Addin.Configuration
{
    public class Smev4PoddSettings : ChannelSettingsBase
    {
        /// <summary>
        /// Passed to the base constructor as the tag prefix for this channel's properties.
        /// </summary>
        public const string TAG_PREFIX = "SMEV4PODD.";
        /// <summary>
        /// Property names declared here are the ones read below.
        /// </summary>
        public const string DEFAULT_PROPERTIES =
            "{ Name: 'SMEV4PODD.USE_WEBPROXY', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Использовать Web-прокси сервер' }, { Name: 'SMEV4PODD.WEBPROXY.ADDRESS', Type: 'String', Value: '', DefaultValue: '', Format: '', Comment: 'Адрес прокси сервера.' }, { Name: 'SMEV4PODD.WEBPROXY.LOGIN', Type: 'String', Value: '', DefaultValue: '', Format: '', Comment: 'Логин для подключения к прокси серверу' }, { Name: 'SMEV4PODD.WEBPROXY.PASSWORD', Type: 'String', Value: '', DefaultValue: '', Format: '', Comment: 'Пароль для подключения к прокси серверу' }, { Name: 'SMEV4PODD.WEBPROXY.BYPASS_ON_LOCAL', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Не использовать прокси сервер для локальных адресов' }, { Name: 'MESSAGE.CONVERT.CONTENT.ENABLED', Type: 'Bool', Value: 'Yes', DefaultValue: 'Yes', Format: 'Yes|No', Comment: 'Конвертировать контент сообщения в XML' }, { Name: 'SMEV4PODD.SCAN.INTERVAL', Type: 'Time', Value: '00:00:10', Format: '{д.чч:мм:сс}', Comment: 'Интервал опроса очереди входящих сообщений' }";

        public Smev4PoddSettings(IEnumerable<ChannelProperty> properties) : base(TAG_PREFIX, properties)
        {
        }

        /// <summary>
        /// Reads .Value of the nullable parse result, with 10 seconds passed as the default.
        /// </summary>
        public TimeSpan ScanInterval => Parser.ParseTime(PropertyValue("SMEV4PODD.SCAN.INTERVAL"), TimeSpan.FromSeconds(10)).Value;
        /// <summary>
        /// Reads a key absent from DEFAULT_PROPERTIES and passes false as its default.
        /// </summary>
        public bool Expect100Continue => Parser.ParseBool(PropertyValue("SMEV4PODD.Expect100Continue"), false);

        public bool UseWebProxy => Parser.ParseBool(PropertyValue("SMEV4PODD.USE_WEBPROXY"), false);
        public string WebProxyAddress => Parser.ParseString(PropertyValue("SMEV4PODD.WEBPROXY.ADDRESS"), "");
        public string WebproxyLogin => Parser.ParseString(PropertyValue("SMEV4PODD.WEBPROXY.LOGIN"), "");
        public string WebproxyPassword => Parser.ParseString(PropertyValue("SMEV4PODD.WEBPROXY.PASSWORD"), "");
        public bool WebproxyBypassOnLocal => Parser.ParseBool(PropertyValue("SMEV4PODD.WEBPROXY.BYPASS_ON_LOCAL"), false);
        /// <summary>
        /// Unlike the others, this key has no SMEV4PODD. prefix, and its default is true, matching
        /// the declared Yes.
        /// </summary>
        public bool ConvertContentEnabled => Parser.ParseBool(PropertyValue("MESSAGE.CONVERT.CONTENT.ENABLED"), true);
    }
}
