/*
 * Holds an IIS virtual directory's name and comment, as filled by GetAppInfos; ToString returns
 * the name.
 */
using System;

namespace Allabex.RemoteMessaging.Setups.IisappSetup
{
    [Serializable]
    public class AppInfo
    {
        public AppInfo()
        {
        }

        public string AppName { get; set; }

        public string Comment { get; set; }

        public override string ToString()
        {
            return this.AppName;
        }
    }
}
