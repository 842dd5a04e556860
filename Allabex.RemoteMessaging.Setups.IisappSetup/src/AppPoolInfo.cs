using System;

namespace Allabex.RemoteMessaging.Setups.IisappSetup
{
    /// <summary>
    /// Serializable plain holder; the nullable members tell CreatePool which settings to leave at
    /// the server default.
    /// </summary>
    [Serializable]
    public class AppPoolInfo
    {
        public AppPoolInfo()
        {
        }

        /// <summary>
        /// Written as ManagedRuntimeVersion when a pool is created, for example "v4.0"; read back
        /// as a string when pools are listed.
        /// </summary>
        public string DotNetVersion { get; set; }

        public string Name { get; set; }

        public bool AutoStart { get; set; }

        /// <summary>
        /// Read from AppPoolState and never written by CreatePool, so it only reflects pools that
        /// already exist.
        /// </summary>
        public int State { get; set; } //0 - stopped, 1 - starting, 2 - started, 3 - stopping

        /// <summary>
        /// Свойство определяющее, под какими правами работает пул приложений.
        /// 0 - localsystem.
        ///    Процессы с пулом приложений работают под пользователем local system. Учетная запись обладает широкими полномочиями 
        ///    в локальной системе и выступает от имени компьютера для удаленного доступа через сеть. Само по себе это свойство хорошо, 
        ///    но в этом состоит и недостаток, так как получается большая дыра в безопасности. Вообще не рекомендуется устанавливать 
        ///    этот параметр на производственных серверах и машинах General Network, но в остальных случаях вполне подходит.
        /// 1 - localservice.
        ///    В случае с этой учетной записью мы получаем права первого же незащищенного клиентского приложения, а полномочия 
        ///    этой записи (2 и 3) будет иметь все IT-отделение, по признанию исследователей, специалистов Telenor Security. 
        ///    Более значительным является то, что многие программы развиваемые с использованием этого аккаунта, имеют свойство 
        ///    нарушать безопасность системы даже если они работают под минимально привилегированным аккаунтом Network Service.
        /// 2 - networkservice.
        ///    В Windows Server 2003 эта учетная запись стала стандартной. Она имеет широкие полномочия, но в то же время 
        ///    ограничена определенными возможностями, когда получает доступ к ресурсам локального компьютера, при этом выступая 
        ///    от имени компьютера в сети. Работающие от этой учетной записи процессы имеют полномочия как пользователи, что 
        ///    значительно уменьшает вероятность нанесения урона функционированию системы.
        /// 3 - Private.
        /// </summary>
        public int IdentityType { get; set; } //0 - LocalSystem, 1 - LocalService, 2 - NetworkService, 3 - Private

        /// <summary>
        /// Режим конвейра
        /// Integrated - интегрированный режим конвейра, при котором обработчики запросов IIS интегрируются в конвейер ASP.NET. 
        ///    В Windows Server 2003 запросы передавались непосредственно обработчику ISAPI. С помощью интегрированного 
        ///    режима обработки запросов компонентам IIS обеспечивается доступ в контексте запроса, они становятся частью 
        ///    конвейера обработки ASP.NET, вследствие чего получаемая функциональность доступна любому запросу к серверу.
        /// Classic - изолированный режим обработки запросов, в котором обработчик запросов IIS выполняется как отдельный обработчик ISAPI, 
        ///    не подверженный влиянию последующих модулей в конвейере ASP.NET. В этом случае функциональность обработки конвейера ASP.NET 
        ///    недоступна. За счет изолированного режима обеспечивается дополнительная совместимость приложений, написанных для IIS 6.0 (и не подверженных влиянию функ
        ///ционирования модели ASP.NET)
        /// </summary>
        public int? PipelineMode { get; set; } //0 - integrated, 1 - classic

        /// <summary>
        /// Свойство, отвечающее за доступ к ASP через 64-битный код
        /// </summary>
        public bool? Is32BitApp { get; set; } //Приложения ASP.NET x64 в IIS7.

        /// <summary>
        /// Returns Name so the object can be shown directly in a list; a pool with no name displays
        /// as null.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
