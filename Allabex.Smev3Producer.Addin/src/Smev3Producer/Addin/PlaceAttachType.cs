using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mime;
using System.Xml.XPath;

namespace Smev3Producer.Addin
{
    public class PlaceAttachType
    {
        /// <summary>
        /// Имя XML элемента для размещения вложения.
        /// </summary>
        public string XmlName;

        /// <summary>
        /// Имя вложения для размещения.
        /// </summary>
        public string AttachmentName;

        /// <summary>
        /// Имя тега для размещения хэша вложения.
        /// </summary>
        public string PlaceHashTag;

        /// <summary>
        /// Пространство имен тега для размещения хэша вложения.
        /// </summary>
        public string PlaceHashNs;

        /// <summary>
        /// Имя тега для размещения типа mime вложения.
        /// </summary>
        public string PlaceMimeTag;

        /// <summary>
        /// Пространство имен тега для размещения типа mime вложения.
        /// </summary>
        public string PlaceMimeNs;

        /// <summary>
        /// Хэш вложения.
        /// </summary>
        public string Hash;

        /// <summary>
        /// Тип mime вложения.
        /// </summary>
        public string Mime;

        /// <summary>
        /// Инициализировать типа размещения вложения в SOAP-документе.
        /// </summary>
        /// <param name="xmlName">Имя XML элемента для размещения вложения.</param>
        /// <param name="attachName">Имя вложения для размещения.</param>
        /// <param name="placeHashTag">Имя тега для размещения хэша вложения.</param>
        /// <param name="placeHashNs">Пространство имен тега для размещения хэша вложения.</param>
        /// <param name="placeMimeTag">Имя тега для размещения типа mime вложения.</param>
        /// <param name="placeMimeNs">Пространство имен тега для размещения типа mime вложения.</param>
        public PlaceAttachType(string xmlName, string attachName, string placeHashTag, string placeHashNs, string placeMimeTag, string placeMimeNs)
        {
            this.XmlName = xmlName;
            this.AttachmentName = attachName;
            this.PlaceHashTag = placeHashTag;
            this.PlaceHashNs = placeHashNs;
            this.PlaceMimeTag = placeMimeTag;
            this.PlaceMimeNs = placeMimeNs;
        }

        /// <summary>
        /// Заменить первый попавшийся пустой тег, местом для вложения на хэш.
        /// </summary>
        /// <param name="xmlDocument">.</param>
        public void ReplaceFirstEmptyNodeWithHash(XmlDocument xmlDocument)
        {
            if (xmlDocument == null)
                return;
            if (!string.IsNullOrEmpty(this.PlaceHashTag))
            {
                XmlNodeList xmlNodeList = !string.IsNullOrEmpty(this.PlaceHashNs) ? xmlDocument.GetElementsByTagName(this.PlaceHashTag, this.PlaceHashNs) : xmlDocument.GetElementsByTagName(this.PlaceHashTag);
                foreach (XmlNode xmlNode in xmlNodeList)
                {
                    if (string.IsNullOrEmpty(xmlNode.InnerText))
                    {
                        xmlNode.InnerText = this.Hash;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Заменить первый попавшийся пустой тег, местом для вложения на mime.
        /// </summary>
        /// <param name="xmlDocument">.</param>
        public void ReplaceFirstEmptyNodeWithMime(XmlDocument xmlDocument)
        {
            if (xmlDocument == null)
                return;
            if (!string.IsNullOrEmpty(this.PlaceMimeTag))
            {
                XmlNodeList xmlNodeList = !string.IsNullOrEmpty(this.PlaceMimeNs) ? xmlDocument.GetElementsByTagName(this.PlaceMimeTag, this.PlaceMimeNs) : xmlDocument.GetElementsByTagName(this.PlaceMimeTag);
                foreach (XmlNode xmlNode in xmlNodeList)
                {
                    if (string.IsNullOrEmpty(xmlNode.InnerText))
                    {
                        xmlNode.InnerText = this.Mime;
                        break;
                    }
                }
            }
        }
    }
}
