// Stand-in for WSE 3.0's Microsoft.Web.Services3.SoapEnvelope: an XmlDocument holding a SOAP
// envelope, with the Fault of its body (SOAP 1.1 faultstring or SOAP 1.2 Reason text) as an exception.
using System;
using System.Linq;
using System.Xml;

namespace Microsoft.Web.Services3
{
    public class SoapEnvelope : XmlDocument
    {
        /// <summary>The body's Fault, or null when the body has none.</summary>
        public Exception Fault
        {
            get
            {
                var body = DocumentElement?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Body");
                var fault = body?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Fault");
                if (fault == null) return null;
                var text = fault.SelectSingleNode("*[local-name()='faultstring'] | *[local-name()='Reason']/*[local-name()='Text']");
                return new Exception(text?.InnerText ?? fault.InnerText);
            }
        }
    }
}
