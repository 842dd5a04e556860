/*
 * Holds settings only, with no behaviour: endpoint URL, proxy, timeout, the Expect100Continue
 * flag, and SendAction, GetAction and AckAction strings.
 */
using System;
using System.Net;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    public class Smev4PoddAdapter
    {
        public Uri Url { get; set; }
        public IWebProxy WebProxy { get; set; }
        public int Timeout { get; set; }
        public bool Expect100Continue { get; set; }

        public string SendAction { get; set; }
        public string GetAction { get; set; }
        public string AckAction { get; set; }
    }
}
