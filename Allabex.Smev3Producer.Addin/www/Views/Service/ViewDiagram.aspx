<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<%-- The diagram of one queue over the chosen interval: its samples (time and size) of the last
     interval hours, from the queue's file that ProcessFile appends to. --%>
<%
  var samples = new System.Data.DataSet();
  samples.ReadXmlSchema(Server.MapPath("~/App_Data/Scheme.xsd"));
  var queueFile = Server.MapPath("~/App_Data/Channels/" + ViewData["channelName"] + "/Queues/" + ViewData["queueName"] + ".xml");
  if (System.IO.File.Exists(queueFile)) samples.ReadXml(queueFile);
  var since = DateTime.Now.AddHours(-(int)ViewData["interval"]);
%>
<html>
<head><meta charset="utf-8" /><title>Очередь <%: ViewData["queueName"] %></title></head>
<body>
  <h1>Канал <%: ViewData["channelName"] %>: очередь <%: ViewData["queueName"] %> за <%: ViewData["interval"] %> ч</h1>
  <table>
    <tr><th>Время</th><th>Размер</th></tr>
    <% foreach (System.Data.DataRow sample in samples.Tables["Queue"].Rows) if ((DateTime)sample["Time"] > since) { %>
    <tr><td><%: ((DateTime)sample["Time"]).ToString("dd.MM.yyyy HH:mm:ss") %></td><td><%: sample["Size"] %></td></tr>
    <% } %>
  </table>
</body>
</html>
