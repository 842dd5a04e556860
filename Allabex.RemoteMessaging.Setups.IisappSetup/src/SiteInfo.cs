/*
 * Serializable pair of an IIS site ID and comment whose text form is "ID: comment", e.g. "1:
 * Main".
 */
using System;

namespace Allabex.RemoteMessaging.Setups.IisappSetup {

    [Serializable]
    public class SiteInfo {

        public SiteInfo() {
        }

        public string SiteID { get; set; }
        public string Comment { get; set; }

        public override string ToString() {

            return System.String.Format("{0}: {1}", this.SiteID, this.Comment);
        }
    }
}
