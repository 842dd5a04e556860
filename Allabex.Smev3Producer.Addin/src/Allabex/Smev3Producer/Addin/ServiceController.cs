/*
 * Serves a push-notification channel through three entry points. A GET request returns either a
 * WSDL template with the service address filled in, or an Index view that lists the queues
 * recorded in App_Data/Channels/<channel>/QueueList.xml. A POST with an XML content type is
 * handled by ProcessFile. ProcessFile appends a time and size sample to each reported queue's XML
 * file, registers new queue names in QueueList.xml, and drops samples older than two days. It then
 * answers with a fixed OK or ERROR envelope. Every path is built from mapPath and
 * Channel.ToString(), and nothing here takes effect unless Channel.Settings.QueueStatusEnabled is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Xml;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Web;
using Allabex.RemoteMessaging.Services.Web.DataTableFilter;

namespace Allabex.Smev3Producer.Addin
{
	public sealed class ServiceController : ServiceMvcHandlerBase<ServiceChannel>
		{
		/// <summary>
		/// Returned by GetControllerName, so the base handler routes to this controller under this
		/// name.
		/// </summary>
		public static string ControllerName          { get { return "Service";       } }
		public static string DefaultActionName       { get { return "DefaultAction";  } }
		
		/// <summary>
		/// newInterval and newQueueName are the POST fallback values, used when the form has no
		/// interval. No code in this class assigns them, so they keep their defaults of 0 and null.
		/// </summary>
		public int newInterval;
		public string newQueueName;

        /// <summary>
        /// Physical App_Data folder, resolved once per controller instance. It is the root for the
        /// WSDL template, Scheme.xsd and every channel folder.
        /// </summary>
        string mapPath = HostingEnvironment.MapPath("~/App_Data/");
        
		#region "Constructor"
		public ServiceController() {}
		#endregion
		
		#region "ServiceMvcHandlerBase implementation"
		protected override string GetControllerName()
		{
			return ControllerName;
		}
		#endregion


	    #region "Actions"

        /// <summary>
        /// Renders the queue page, or serves the WSDL when the query string asks for it. interval
        /// defaults to 1, the first entry of intervalList.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
	    public    ActionResult DefaultAction(string queueName, int interval = 1)
	    {
	        // With queue status turned off, both GET branches are skipped and only the channel's
	        // text is returned.
	        if (Channel.Settings.QueueStatusEnabled)
	        {
	            if (IsWsdl())
	            {
	                try
	                {
				        using var reader = new StreamReader(mapPath + "/PushNotificationService.wsdl");

				        // The "smev3-push" segment of the request URL is replaced by
				        // "service.ashx/" followed by the channel SID, because the whole "SID{#}"
				        // token is replaced. For example, SID "abc" turns ".../smev3-push?wsdl"
				        // into ".../service.ashx/abc?wsdl".
				        var serviceAddress= string.Format("{0}", Request.Url).Replace("smev3-push", 
                            "service.ashx/SID{#}".Replace("SID{#}", Channel.GetInfo().SID));
				        // The "[ServiceAddress]" placeholder in the template is replaced with that
				        // address after the literal "?wsdl" is removed.
				        var data = reader.ReadToEnd().Replace("[ServiceAddress]", serviceAddress.Replace("?wsdl",""));
				        var bytes = Encoding.UTF8.GetBytes(data);
				        return new FileContentResult( bytes, "text/xml" );
	                }
	                catch (Exception ex)
	                {
				        // Any failure here, such as a missing template file, becomes a 500
				        // response that carries the exception text.
				        return new HttpStatusResult(HttpStatusCode.InternalServerError, ex.ToString() );
	                }
                }
	            else
	            {
	                //просмотр списка очередей с размером и датой
                    string channelName = Channel.ToString();
                    // Each channel keeps its own folder, named after Channel.ToString().
                    string pathName = mapPath + "/Channels/" + channelName;
                    // Uses AbsolutePath, so the diagram link carries no query string, unlike the
                    // WSDL address.
                    string serviceUrl = Request.Url.AbsolutePath.Replace("smev3-push",
                        "service.ashx/SID{#}".Replace("SID{#}", Channel.GetInfo().SID));

                    List<string> diagramList = new List<string>();
                    XmlDocument queueList = new XmlDocument();
                    // A missing channel folder creates the folders and an empty list. queueList stays
                    // unloaded in that case, so the page shows no queues.
                    try
                    {
                        queueList.Load(pathName + "/QueueList.xml");
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // CreateDirectory does nothing for folders that already exist, so creating
                        // the parent and then Queues is enough.
                        Directory.CreateDirectory(pathName);
                        Directory.CreateDirectory(pathName + "/Queues");

                        XmlDocument doc = new XmlDocument();
                        XmlDeclaration declXml = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                        doc.AppendChild(declXml);

                        XmlElement root = doc.CreateElement("Data");
                        doc.AppendChild(root);

                        doc.Save(pathName + "/QueueList.xml");
                    }

                    // Each Element contributes its FullName when that is non-empty, otherwise its
                    // Name. An Element without a FullName child makes the indexer return null.
                    foreach (XmlNode node in queueList.GetElementsByTagName("Element"))
                    {
                        if (String.IsNullOrEmpty(node["FullName"].InnerText))
                        {
                            diagramList.Add(node["Name"].InnerText);
                        }
                        else
                        {
                            diagramList.Add(node["FullName"].InnerText);
                        }
                    }

                    // Whenever the list holds a Name, the queueName argument is replaced by the
                    // first registered name, so the page always opens on that queue.
                    if (queueList.GetElementsByTagName("Name").Count > 0)
                    {
                        queueName = queueList.GetElementsByTagName("Name")[0].FirstChild.Value;
                    }

                    ViewBag.diagramList = diagramList;
                    // The same fixed interval choices are offered by the POST action.
                    ViewBag.intervalList = new List<int> { 1, 2, 4, 12, 24, 48 };
                    ViewBag.diagramListCount = diagramList.Count;

                    ViewBag.channelName = channelName;
                    ViewBag.queueName = queueName;
                    ViewBag.interval = interval;
                    ViewBag.diagramPath = serviceUrl;

                    return View("Index");
                }
            }
            else
	        {
               return Content(Channel.ToString());

            }
        }

        /// <summary>
        /// Отображение информации о канале
        /// </summary>
        /// <returns></returns>
        public MvcHtmlString ChannelInfo()
        {
            // Returns the channel's text as raw HTML, without encoding.
            return new MvcHtmlString(Channel.ToString());
        }

	    /// <summary>
	    /// Handles both pushed notifications and the Index form post. The two are told apart only
	    /// by the status setting and the request's content type.
	    /// </summary>
	    [AcceptVerbs(HttpVerbs.Post)]
	    public    ActionResult DefaultAction()
	    {


	        // Both conditions must hold for the body to be parsed as a notification. Any other
	        // POST re-renders the queue page from the form values.
	        if (Channel.Settings.QueueStatusEnabled && CheckRequestOnType())
	        {
	            // ProcessFile's SOAP response, OK or ERROR, is the answer to the sender.
	            return ProcessFile();

            }
            else
            {
                string channelName = Channel.ToString();

            // Same address rewrite as the GET action, applied to AbsolutePath.
            ViewBag.diagramPath = Request.Url.AbsolutePath.Replace("smev3-push",
                "service.ashx/SID{#}".Replace("SID{#}", Channel.GetInfo().SID)); 

            try
                {
                    ViewBag.queueName = Request.Params["diagramId"];
                    // A missing "interval" makes int.Parse(null) throw ArgumentNullException,
                    // which switches both values to the fields. A missing "diagramId" alone just
                    // yields null and throws nothing.
                    ViewBag.interval = int.Parse(Request.Params["interval"]);
                }
                catch (ArgumentNullException)
                {
                    ViewBag.queueName = newQueueName;
                    ViewBag.interval = newInterval;
                }

                //просмотр списка очередей с размером и датой
                List<string> diagramList = new List<string>();
                XmlDocument queueList = new XmlDocument();
                try
                {
                    // Unlike the GET action, the selected queue is not replaced by the first entry
                    // of the list.
                    queueList.Load(mapPath + "/Channels/" + channelName + "/QueueList.xml");
                }
                catch (DirectoryNotFoundException)
                {
                    Directory.CreateDirectory(mapPath + "/Channels/" + channelName);
                    Directory.CreateDirectory(mapPath + "/Channels/" + channelName + "/Queues");

                    XmlDocument doc = new XmlDocument();
                    XmlDeclaration declXml = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                    doc.AppendChild(declXml);

                    XmlElement root = doc.CreateElement("Data");
                    doc.AppendChild(root);

                    doc.Save(mapPath + "/Channels/" + channelName + "/QueueList.xml");
                }

                foreach (XmlNode node in queueList.GetElementsByTagName("Element"))
                {
                    if (String.IsNullOrEmpty(node["FullName"].InnerText))
                    {
                        diagramList.Add(node["Name"].InnerText);
                    }
                    else
                    {
                        diagramList.Add(node["FullName"].InnerText);
                    }
                }
                ViewBag.diagramList = diagramList;
                ViewBag.intervalList = new List<int>{1,2,4,12,24,48};
                ViewBag.diagramListCount = diagramList.Count;
                ViewBag.channelName = channelName;
                return View("Index");
            }
	    }

        /// <summary>
        /// Passes the chosen queue, interval and channel straight to the ViewDiagram view.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult ViewDiagram(string queueName, int interval)
        {
            ViewBag.queueName = queueName;
            ViewBag.interval = interval;
            ViewBag.channelName = Channel.ToString();
            return View("ViewDiagram");
        }


        #region "Methods"

        /// <summary>
        /// Processes one push notification. For every QueueInformation element it resolves the
        /// queue file, runs the optional limit check and appends the sample. It then rewrites the
        /// file keeping only the last two days. Every exception thrown inside the outer try becomes
        /// the ERROR reply. Queues handled before the failure keep their written files.
        /// </summary>
        public ActionResult ProcessFile()
        {
            string pathName = mapPath + "/Channels/" + Channel?.ToString();
            string queueName = "";

            var inputContent = new StreamReader(Request.InputStream).ReadToEnd();
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external references in the incoming XML are not fetched while
            // loading.
            xmlDoc.XmlResolver = null;
            // Reused for every queue in the loop. Each Load replaces its previous content.
            XmlDocument queueDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(inputContent);
                if (Channel.IsTrace) LogTrace("XML запрос получен: " + inputContent);

                // A single timestamp, the first InformationTimestamp anywhere in the message, is
                // shared by all queues in the notification.
                XmlNode informTimestamp = xmlDoc.GetElementsByTagName("InformationTimestamp")[0];
                // The namespace is taken from the node three levels down the first-child chain,
                // such as the payload inside a SOAP Body. The count is evaluated again on each
                // pass.
                for (int i = 0; i < xmlDoc.GetElementsByTagName("QueueInformation", xmlDoc.FirstChild.FirstChild.FirstChild.NamespaceURI).Count; i++)
                {
                    XmlNode queueInformation = xmlDoc.GetElementsByTagName("QueueInformation", xmlDoc.FirstChild.FirstChild.FirstChild.NamespaceURI)[i];
                    DateTime informationTimestamp = Convert.ToDateTime(informTimestamp.ChildNodes[0].InnerText);
                    // Child elements are read by position: the first is the queue name and the
                    // second is its size. Whitespace nodes are not kept by default, so these
                    // positions index elements.
                    queueName = queueInformation.ChildNodes[0].InnerText;
                    string queueFile = GetQueueFilePath(pathName, queueName);
                    int size = Convert.ToInt32(queueInformation.ChildNodes[1].InnerText);
                    // A MaxMessages value of 0 turns the limit warnings off.
                    if (Channel.Settings.MaxMessages != 0)
                    {
                        CheckSizeOnLimit(size, informationTimestamp);
                    }

                    // Any load failure, including a malformed file and not only a missing one,
                    // leads to the queue file being recreated empty.
                    try
                    {
                        queueDoc.Load(queueFile);
                    }
                    catch (Exception)
                    {
                        if (Channel.IsTrace) LogTrace("Файл не найден. Создан новый файл по : " + pathName);
                        XmlDocument queueList = new XmlDocument();
                        try
                        {
                            // Only a missing folder is handled here. Any other load failure
                            // propagates to the outer catch, and the reply becomes ERROR.
                            queueList.Load(pathName + "/QueueList.xml");
                        }
                        catch (DirectoryNotFoundException)
                        {
                            Directory.CreateDirectory(pathName);
                            Directory.CreateDirectory(pathName + "/Queues");

                            XmlDocument newQueueList = new XmlDocument();
                            XmlDeclaration declXml = newQueueList.CreateXmlDeclaration("1.0", "utf-8", null);
                            newQueueList.AppendChild(declXml);

                            XmlElement root = newQueueList.CreateElement("Data");
                            newQueueList.AppendChild(root);

                            newQueueList.Save(pathName + "/QueueList.xml");
                            queueList.Load(pathName + "/QueueList.xml");
                        }
                        // Queue names are compared by exact text, so each name is registered in
                        // QueueList.xml once.
                        bool isInDoc = false;
                        var list = queueList.GetElementsByTagName("Name");
                        foreach (XmlNode qName in list)
                        {
                            if (queueName == qName.InnerText)
                            {
                                isInDoc = true;
                                break;
                            }
                        }
                        if (isInDoc == false)
                        {
                            XmlNode queueListRoot = queueList.DocumentElement;
                            XmlElement element = queueList.CreateElement("Element");
                            queueListRoot.AppendChild(element);
                            XmlElement name = queueList.CreateElement("Name");
                            name.InnerText = queueName;
                            XmlElement fullName = queueList.CreateElement("FullName");
                            // FullName is created holding a single space, not left empty.
                            XmlText fullNameText = queueList.CreateTextNode(" ");
                            element.AppendChild(name);
                            fullName.AppendChild(fullNameText);
                            element.AppendChild(fullName);
                            queueList.Save(pathName + "/QueueList.xml");
                        }

                        // New queue files start with just an empty Data root and are then reloaded
                        // into queueDoc.
                        XmlDocument doc = new XmlDocument();
                        XmlDeclaration declXml2 = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                        doc.AppendChild(declXml2);

                        XmlElement root2 = doc.CreateElement("Data");
                        doc.AppendChild(root2);

                        doc.Save(queueFile);

                        queueDoc.Load(queueFile);
                    }
                    // The sample is appended and saved right away; the file is then read back to be
                    // trimmed.
                    XmlNode node = queueDoc.DocumentElement;
                    XmlElement queue = queueDoc.CreateElement("Queue");
                    node.AppendChild(queue);
                    XmlElement time = queueDoc.CreateElement("Time");
                    // The "O" round-trip format lets the DataSet read Time back as a date. The
                    // cast at the filter below relies on Scheme.xsd typing that column as a date.
                    time.InnerText = informationTimestamp.ToString("O");
                    queue.AppendChild(time);
                    XmlElement sizeQueue = queueDoc.CreateElement("Size");
                    sizeQueue.InnerText = Convert.ToString(size);
                    queue.AppendChild(sizeQueue);

                    queueDoc.Save(queueFile);

                    // Each queue of the notification has its file trimmed to two days.

                    //DataTable <-> XML

                    DataSet dsOutput = new DataSet();
                    DataSet ds = new DataSet();
                    //Schema считывается из файла в DataSet
                    dsOutput.ReadXmlSchema(mapPath + "/Scheme.xsd");

                    //из файла xml создается DataSet:
                    dsOutput.ReadXml(queueFile);

                    // The first table defined by the schema holds the Queue rows that were just
                    // saved, including the new sample.
                    DataTable table = dsOutput.Tables[0];
                    DataTable outputTable = new DataTable();
                    outputTable.TableName = "Queue";

                    outputTable.Columns.Add("Time", typeof(string));
                    outputTable.Columns.Add("Size", typeof(int));
                    //выбираем данные по условию
                    var searchDate = DateTime.Now - TimeSpan.FromDays(2);
                    foreach (DataRow row in table.Rows)
                    {
                        DataRow outputRow = outputTable.NewRow();
                        object[] items = row.ItemArray;
                        // Only rows strictly newer than the cutoff survive. A sample exactly 48
                        // hours old is dropped.
                        if ((DateTime)items[0] > searchDate)
                        {
                            outputRow["Time"] =  Convert.ToDateTime(items[0]).ToString("O");
                            outputRow["Size"] = items[1];
                            outputTable.Rows.Add(outputRow);
                        }
                    }
                    // Naming the set Data and the table Queue makes WriteXml produce
                    // <Data><Queue><Time/><Size/></Queue></Data>. That is the same shape written
                    // above, so the next notification can append to it.
                    ds.Tables.Add(outputTable);
                    ds.DataSetName = "Data";

                    //запись в файл:
                    ds.WriteXml(queueFile);
                }

                // Sent only after every queue in the notification has been saved and trimmed.
                var response = "<s:PushNotificationResponse xmlns:s='urn://x-artefacts-smev-gov-ru/smev/1.0'>" +
                               "<DescriptionResponse>" +
                               "<s:Description>OK</s:Description>" +
                               "</DescriptionResponse>" +
                               "</s:PushNotificationResponse>";
                var bytes = Encoding.UTF8.GetBytes(response);
                if (Channel.IsTrace) LogTrace("XML запрос успешно обработан.");
                return new FileContentResult(bytes, "application/xml");

            }
            catch (Exception)
            {
                if (Channel.IsTrace) LogTrace("XML запрос не обработан.");

                // Reached by any failure: malformed XML, a missing element, a bad number or date,
                // a rejected queue name, or a file error.
                var response = "<s:PushNotificationException xmlns:s='urn://x-artefacts-smev-gov-ru/smev/1.0'>" +
                               "<DescriptionException>" +
                               "<s:Description>ERROR</s:Description>" +
                               "</DescriptionException>" +
                               "</s:PushNotificationException>";
                var bytes = Encoding.UTF8.GetBytes(response);
                return new FileContentResult(bytes, "application/xml");
            }
        }


        /// <summary>
        /// Logs a warning when the reported size passes one of two thresholds. With MaxMessages =
        /// 3000, a size of 3500 logs the over-limit message, and 2500 logs the second message
        /// because 2500 &gt; 3000*2/3 = 2000. A size of 2000 logs nothing. These messages go
        /// through LogTrace whether or not Channel.IsTrace is set.
        /// </summary>
        public void CheckSizeOnLimit(int size, DateTime date)
        {
            // A fresh NumberFormatInfo groups by three digits, so a space separator renders 3000
            // as "3 000".
            NumberFormatInfo numberFormat = new NumberFormatInfo();
            numberFormat.NumberGroupSeparator = " ";

            if (size > Channel.Settings.MaxMessages)
            {
                var text =
                    string.Format(
                        "Количество входящих сообщений в очереди превышает допустимое максимальное значение: {0} (см. настройку SMEV3PROD.SCAN.MAX_MESSAGES). Текущее количество входящих сообщений в очереди на {1}: {2}",
                        Channel.Settings.MaxMessages.ToString("N0", numberFormat),
                        date.ToString("dd.MM.yyyy ") + date.ToString("HH:mm"), size.ToString("N0", numberFormat));
                LogTrace(text);
            }
            else if (size > Channel.Settings.MaxMessages * 2 / 3)
            {
                var text =
                    string.Format(
                        "Количество входящих сообщений в очереди превышает больше 70% от максимально допустимого значения: {0} (см. настройку SMEV3PROD.SCAN.MAX_MESSAGES). Текущее количество входящих сообщений в очереди на {1}: {2}",
                        Channel.Settings.MaxMessages.ToString("N0", numberFormat),
                        date.ToString("dd.MM.yyyy ") + date.ToString("HH:mm"), size.ToString("N0", numberFormat));
                LogTrace(text);
            }
        }

        /// <summary>
        /// Builds the queue's file path and rejects any name that would resolve outside the Queues
        /// folder. For example, "a" gives Queues/a.xml, while "../x" or "sub/x" resolves to another
        /// directory and throws. ProcessFile turns that exception into the ERROR reply. The
        /// comparison ignores case.
        /// </summary>
        private static string GetQueueFilePath(string pathName, string queueName)
        {
            string queuesDir = Path.GetFullPath(pathName + "/Queues/").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string filePath = Path.GetFullPath(pathName + "/Queues/" + queueName + ".xml");
            if (!string.Equals(Path.GetDirectoryName(filePath), queuesDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Недопустимое имя очереди: " + queueName);
            return filePath;
        }

        bool CheckRequestOnType()
        {
            // A substring check, so "text/xml; charset=utf-8" also passes. The comparison is
            // case-sensitive.
            return Request.Headers["Content-Type"] != null && (Request.Headers["Content-Type"].Contains("application/xml") || Request.Headers["Content-Type"].Contains("text/xml"));
        }

	    bool IsWsdl()
	    {
	        var qs = Request.QueryString;
	        // Only the first query-string entry is examined. A bare "?wsdl" is stored as the value
	        // "wsdl" under a null key, which is why values rather than keys are searched. Count >
	        // 0 guards GetValues(0).
	        return qs.Count > 0  &&  qs.GetValues(0).Contains("wsdl", StringComparer.InvariantCultureIgnoreCase);
        }
        #endregion

	    #endregion
    }
}
