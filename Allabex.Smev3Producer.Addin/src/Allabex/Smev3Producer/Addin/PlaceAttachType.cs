using System;
using System.Collections.Generic;
using System.Xml;

namespace Allabex.Smev3Producer.Addin
{
    public class PlaceAttachType
    {
        /// <summary>
        /// элемент в который подставляется Attachment, 
        /// например MessagePrimaryContent в SendRequestRequest
        /// </summary>
        private readonly string _xmlName;

        /// <summary>
        /// имя файла в полученном сообщении для поиска (из него получаем хеш и мим)
        /// в котором находится элемент с содержимым вложения
        /// </summary>
        private readonly string _attachmentName;

        /// <summary>
        /// тег в _xmlName в котором искать место для вставки хеша (SignaturePKCS7)
        /// </summary>
        public readonly string PlaceHashTag;

        /// <summary>
        /// выражение, которое должен владеть целевой элемент, чтобы в него вставить значение
        /// </summary>
        private readonly string _placeHashCondition;

        /// <summary>
        /// NS элемента в который вставлять хеш
        /// </summary>
        private readonly string _placeHashNs;

        /// <summary>
        /// тег в _xmlName в котором искать место для вставки MIME-Type
        /// </summary>
        public readonly string PlaceMimeTag;

        /// <summary>
        /// выражение, которое должен владеть целевой элемент, чтобы в него вставить значение
        /// </summary>
        private readonly string _placeMimeCondition;

        /// <summary>
        /// NS элемента в который вставлять мимы
        /// </summary>
        private readonly string _placeMimeNs;

        public string Hash;

        public string Mime;

        public PlaceAttachType(string xmlName, string attachName,
            string placeHashTag, string placeHashCondition, string placeHashNs,
            string placeMimeTag, string placeMimeCondition, string placeMimeNs)
        {
            _xmlName = xmlName;
            _attachmentName = attachName;

            PlaceHashTag = placeHashTag;
            _placeHashCondition = String.IsNullOrEmpty(placeHashCondition) ? "." : placeHashCondition;
            _placeHashNs = placeHashNs;

            PlaceMimeTag = placeMimeTag;
            _placeMimeCondition = String.IsNullOrEmpty(placeMimeCondition) ? "." : placeMimeCondition;
            _placeMimeNs = placeMimeNs;
        }



        public void ReplaceHashNode(XmlDocument xmlDocument)
        {
            if (xmlDocument == null) return;
            if (!String.IsNullOrEmpty(PlaceHashTag)) //если содержит элемент - замена хэша
            {
                //если указан namespace ищем им, если нет - без него
                XmlNodeList targetNodes = !String.IsNullOrEmpty(_placeHashNs)
                    ? xmlDocument.GetElementsByTagName(PlaceHashTag, _placeHashNs)
                    : xmlDocument.GetElementsByTagName(PlaceHashTag);

                foreach (XmlNode targetNode in targetNodes)
                {
                    if (string.IsNullOrEmpty(targetNode.InnerText) &&
                        (_placeHashCondition.Equals(".") || targetNode.SelectSingleNode(_placeHashCondition) != null))
                    {
                        targetNode.InnerXml = Hash;
                        break;
                    }
                }
            }
        }

        public void ReplaceMimeNode(XmlDocument xmlDocument)
        {
            if (xmlDocument == null) return;
            if (!String.IsNullOrEmpty(PlaceMimeTag)) //если содержит элемент - замена MIME-Type
            {
                //если указан namespace ищем им, если нет - без него
                XmlNodeList targetNodes = !String.IsNullOrEmpty(_placeMimeNs)
                    ? xmlDocument.GetElementsByTagName(PlaceMimeTag, _placeMimeNs)
                    : xmlDocument.GetElementsByTagName(PlaceMimeTag);

                foreach (XmlNode targetNode in targetNodes)
                {
                    if (string.IsNullOrEmpty(targetNode.InnerText) &&
                        (_placeMimeCondition.Equals(".") || targetNode.SelectSingleNode(_placeMimeCondition) != null))
                    {
                        targetNode.InnerXml = Mime;
                        break;
                    }
                }
            }
        }

        public static PlaceAttachType FirstByAttachmentName(List<PlaceAttachType> where, string attachmentName)
        {
            foreach (var placeAttachType in where)
                if (placeAttachType._attachmentName.Equals(attachmentName)) return placeAttachType;
            
            return null;
        }

        public static List<PlaceAttachType> GetListByXmlName(List<PlaceAttachType> where, string xmlName)
        {
            var res = new List<PlaceAttachType>();
            foreach (var placeAttachType in where)
                if (placeAttachType._xmlName.Equals(xmlName)) res.Add(placeAttachType);

            return res;
        }
    }
}
