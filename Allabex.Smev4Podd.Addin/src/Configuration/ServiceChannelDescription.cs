using Allabex.RemoteMessaging.Services.Channels;

namespace Allabex.Smev4Podd.Addin.Configuration
{
    /// <summary>
    /// Описание типа канала, предоставляемого плагином.
    /// </summary>
#pragma warning disable S2094 // Classes should not be empty
    [ChannelDescription(
        type: "SMEV4PODD",                                              //Тип канала
        serviceTypeName: "Allabex.Smev4Podd.Addin.ServiceChannel, Smev4Podd.Addin",   //Тип службы, обработывающей входящие сообщения канала (<namespace>.<type>, <assembly>)
        RealAddress = "http://smev3-n0.test.gosuslugi.ru:7500/smev/v1.2/ws", //Адрес по умолчанию
        Timeout = 30,
        IconName = "favicon.png",
        AllowMultipleInstances = true,
        IsolatedDomain = true,
        Comment = "Канал ПОДД СМЭВ4",                        //Описание

        Properties = "[" + Smev4PoddSettings.DEFAULT_PROPERTIES +
            ", { Name: 'MSGBOX.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать внешнюю БД сообщений' }" +
            ", { Name: 'MSGBOX.TIMEOUT', Type: 'Time', Value: '00:00:00', DefaultValue: '00:00:00', Format: '{чч:мм:сс}', Comment: 'Таймаут выполнения' }" +
            ", { Name: 'MSGBOX.SCHEMA', Type: 'String', Value: 'dbo', DefaultValue: 'dbo', Comment: 'Имя схемы БД' }" +
            ", { Name: 'MSGBOX.PROVIDER', Type: 'Enum', Value: 'MSSQL', Format: '[MSSQL | ORACLE | MYSQL | SQLITE | POSTGRESQL]', Comment: 'Тип БД' }" +
            ", { Name: 'MSGBOX.CONNECTION', Type: 'String', Value: 'Data Source=server\\instance; Initial Catalog=database; User ID=user; Password=password', Comment: 'Строка подключения к БД' }]"

    )]
    public sealed class ServiceChannelDescription
#pragma warning restore S2094 // Classes should not be empty
    {
    }
}
