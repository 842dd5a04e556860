<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<%-- The SMEV queues this channel has been told about; a queue and an interval open its diagram. --%>
<html>
<head><meta charset="utf-8" /><title>Очереди СМЭВ: <%: ViewData["channelName"] %></title></head>
<body>
  <h1>Очереди СМЭВ канала <%: ViewData["channelName"] %></h1>
  <p>Очередей: <%: ViewData["diagramListCount"] %></p>
  <form method="post" action="<%: ViewData["diagramPath"] %>">
    <select name="diagramId">
      <% foreach (var queue in (System.Collections.Generic.List<string>)ViewData["diagramList"]) { %>
      <option<%= queue.Trim() == (string)ViewData["queueName"] ? " selected" : "" %>><%: queue.Trim() %></option>
      <% } %>
    </select>
    <select name="interval">
      <% foreach (var hours in (System.Collections.Generic.List<int>)ViewData["intervalList"]) { %>
      <option value="<%: hours %>"<%= Equals(hours, ViewData["interval"]) ? " selected" : "" %>><%: hours %> ч</option>
      <% } %>
    </select>
    <input type="submit" value="Показать" />
  </form>
  <p><a href="<%: ((string)ViewData["diagramPath"]).TrimEnd('/') %>/ViewDiagram?queueName=<%: ViewData["queueName"] %>&amp;interval=<%: ViewData["interval"] %>">Диаграмма очереди <%: ViewData["queueName"] %></a></p>
</body>
</html>
