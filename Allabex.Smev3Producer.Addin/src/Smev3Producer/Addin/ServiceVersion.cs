using System;
using Allabex.RemoteMessaging.Services;

namespace Smev3Producer.Addin
{
 	/// <summary>
	/// Сервисный класс, содержит информацию о версии сервиса.
	/// </summary>
	public sealed class ServiceVersion: ISidServiceVersion
	{
		private ServiceVersion()
		{
			var asm = GetType().Assembly;
			// Only Major.Minor.Build are kept. Revision is dropped.
			var ver = asm.GetName().Version;

			//MAJOR - Для несовместимых изменений
			//MINOR - Для добавления возможностей (обратная совместимость с той же версией MAJOR)
			//PATCH - При обратной совместимости ошибок.

			Version = string.Format("{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
		}

		/// <summary>
		/// Номер версии сервиса.
		/// </summary>
		public string Version { get; private set; }


		#region IVersion members
		public Version GetVersion()
		{
			var versionForParse = Current.Version;
			// Any text from " (" onward is cut off before parsing.
			var index = versionForParse.IndexOf(" (");
			if (index > -1)
				versionForParse = versionForParse.Substring(0, index);
			return new Version(versionForParse);
		}

		public DateTime GetDate()
		{
			var version = GetVersion();
			// The build number is read as a count of days added to the start of 2000.
			var timeSpan = TimeSpan.FromDays(version.Build);
			return new DateTime(2000, 1, 1) + timeSpan;
		}
		#endregion

		public static ServiceVersion Current
		{
			// Each read creates a new instance. Nothing is cached.
			get { return new ServiceVersion(); }
		}
	}
}
