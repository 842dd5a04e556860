/*
 * Parses a SOAP envelope into its binary and file attachments. The string overload loads an
 * XmlDocument and delegates to the XmlDocument overload. That overload builds a namespace manager
 * with the prefixes soap, xop, ns, ns2 and ns3, the last three carrying the SMEV3 version appended
 * to their URIs. It then hands the document and the manager to AttachmentContentList.Parse and
 * FSAttachmentsList.Parse. The manager is kept on the result, so callers can run further XPath
 * queries with the same prefixes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;

namespace Smev3Producer.Addin
{
	/// <summary>
	/// Представляет разобранный MTOM XML
	/// </summary>
	public class MtomSoapEnvelop
	{
        XmlNamespaceManager _XmlNamespaceManager; //Пространства имен 
        List<AttachmentContent> _Attachments; //Список распарсеных бинарных вложений пакета сообщений
        List<FSAttachment> _FSAttachments; //Список распарсеных файловых вложений пакета сообщений

		/// <summary>
		/// Instances come only from Parse. The lists start empty and are then replaced with
		/// whatever the two list parsers return.
		/// </summary>
		private MtomSoapEnvelop()
		{
			Attachments = new List<AttachmentContent>();
            FSAttachments = new List<FSAttachment>();
		}

        /// <summary>
        /// Пространства имен
        /// </summary>
        public XmlNamespaceManager XmlNamespaceManager
        {
            get
            {
                return _XmlNamespaceManager;
            }
            private set
            {
                _XmlNamespaceManager = value;
            }
        }

        /// <summary>
        /// Список распарсеных бинарных вложений пакета сообщений
        /// </summary>
        public List<AttachmentContent> Attachments
		{
            get
            {
                return _Attachments;
            }
            private set
            {
                _Attachments = value;
            }
		}

        /// <summary>
        /// Список распарсеных файловых вложений пакета сообщений
        /// </summary>
        public List<FSAttachment> FSAttachments
        {
            get
            {
                return _FSAttachments;
            }
            private set
            {
                _FSAttachments = value;
            }
        }

        /// <summary>
        /// Разбирает Soap сообщение
        /// </summary>
        /// <param name="soapHeader"></param>
        /// <returns></returns>
        public static MtomSoapEnvelop Parse(string soapHeader, string smev3Version)
		{
			XmlDocument xmldoc = new XmlDocument();
			// LoadXml throws XmlException on malformed text, and nothing here catches it.
			xmldoc.LoadXml(soapHeader);
            return Parse(xmldoc, smev3Version);
		}

        /// <summary>
        /// Экстракт вложений из body
        /// </summary>
        /// <param name="xmldoc"></param>
        /// <returns></returns>
        public static MtomSoapEnvelop Parse(XmlDocument xmldoc, string smev3Version)
        {
            MtomSoapEnvelop soapEnvelop = new MtomSoapEnvelop();

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmldoc.NameTable);
            nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");                          
            nsmgr.AddNamespace("xop", "http://www.w3.org/2004/08/xop/include");
            // The version is appended as is, so "1.2" gives a URI ending in "/1.2". It must match
            // the version used in the message, or XPath queries with ns, ns2 and ns3 match no
            // nodes.
            nsmgr.AddNamespace("ns", "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/basic/" + smev3Version);
            nsmgr.AddNamespace("ns2", "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/" + smev3Version);
            nsmgr.AddNamespace("ns3", "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/faults/" + smev3Version);

            soapEnvelop.XmlNamespaceManager = nsmgr;
            soapEnvelop.Attachments = AttachmentContentList.Parse(xmldoc, nsmgr);
            soapEnvelop.FSAttachments = FSAttachmentsList.Parse(xmldoc, nsmgr);

            return soapEnvelop;
        }
	}
}
