/*
 * Exposes settings from the web application's root configuration file through IConfigFileSettings:
 * the compilation debug flag, whether any authentication mode is set, and the Administrator
 * credential from appSettings. Open hands out one shared instance, built on its first call.
 */
using System;
using System.Configuration;
using System.Web.Configuration;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Config;

namespace Smev3Producer.Addin.Config
{
	public class WebConfig:IConfigFileSettings
	{
		private Configuration configuration;
		private SystemWebSectionGroup systemWebSettings;
		private static WebConfig webConfig;

		/// <summary>
		/// Private, so instances come only through Open; "~/" opens the configuration at the
		/// application root.
		/// </summary>
		private WebConfig()
		{
			configuration = WebConfigurationManager.OpenWebConfiguration( "~/" );
			systemWebSettings = (SystemWebSectionGroup)configuration.GetSectionGroup( "system.web" );
		}

		public bool DebugEnabled
		{
			get
			{
				return systemWebSettings.Compilation.Debug;
			}
		}

		public bool AuthenticationRequired
		{
			get
			{
				var authMode = systemWebSettings.Authentication.Mode;
				return authMode != AuthenticationMode.None;
			}
		}

		public CredentialInfo Administrator
		{
			get
			{
				var keyValue = configuration.AppSettings.Settings[ "Administrator" ];

				// A missing key yields an empty CredentialInfo; a present but unparsable value is
				// wrapped in ConfigException naming the value and the file path.
				if( keyValue == null )
					return new CredentialInfo();

				try
				{
					return CredentialInfo.Parse( keyValue.Value );
				}
				catch( Exception ex )
				{
					throw new ConfigException( string.Format( "Некорректное значения св-ва Administrator=\"{0}\" в файле конфигурации \"{1}\".", keyValue.Value, configuration.FilePath ), ex );
				}
			}
		}

		public static WebConfig Open()
		{
			// Created on first call; every later call returns the same instance and the
			// Configuration it opened then.
			if( webConfig == null )
				webConfig = new WebConfig();

			return webConfig;
		}
	}
}
