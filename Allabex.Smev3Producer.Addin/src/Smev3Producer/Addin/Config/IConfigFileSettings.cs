using Allabex.RemoteMessaging;

namespace Smev3Producer.Addin.Config
{
    /// <summary>
    /// Read-only view of the configuration-file settings. Implementers supply the values, and
    /// callers cannot change them through this interface.
    /// </summary>
    public interface IConfigFileSettings
    {
        /// <summary>
        /// Признак записи сообщений в лог (параметр «СООБЩЕНИЯ В ЛОГ»): 
        /// <c>true</c> – записывать сообщения в лог;
        /// <c>false</c> – не записывать сообщения в лог.
        /// </summary>
        bool DebugEnabled { get; }

        /// <summary>
        /// Признак неанонимного подключения клиентов к сервису (параметр «ТРЕБОВАТЬ АВТОРИЗАЦИЮ»): 
        /// <c>true</c> – доступ разрешен только администраторам сервиса, 
        /// подключающимся с указанием своего идентификатора и пароля;
        /// <c>false</c> – анонимное подключение клиентов без авторизации.
        /// </summary>
        bool AuthenticationRequired { get; }

        /// <summary>
        /// Идентификатор и пароль администратора сервиса (параметры «ИДЕНТИФИКАТОР АДМИНИСТРАТОРА» и «ПАРОЛЬ АДМИНИСТРАТОРА»).
        /// </summary>
        CredentialInfo Administrator { get; }
    }
}
