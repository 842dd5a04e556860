using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Cargo;
using Allabex.RemoteMessaging.Services.Web;

namespace Smev3Producer.Addin
{
	/// <summary>
	/// Главный контроллер сервиса.
	/// </summary>
	public sealed class ServiceController: ServiceMvcHandlerBase<ServiceChannel>
	{
		/// <summary>
		/// Возвращает имя контроллера.
		/// </summary>
		public static string ControllerName { get { return "Service"; } }

		/// <summary>
		/// Возвращает имя действия по умолчанию.
		/// </summary>
		public static string DefaultActionName { get { return ""; } }

		/// <summary>
		/// Конструктор контроллера.
		/// </summary>
		public ServiceController()
		{
		}

		/// <summary>
		/// Возвращает имя контроллера.
		/// </summary>
		protected override string GetControllerName()
		{
			// Returns the same static name that routes use, so the name is defined in one place.
			return ControllerName;
		}
	}
}
