<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<%-- The diagram of one queue over the chosen interval. --%>
<html>
<head><meta charset="utf-8" /><title>Очередь <%: ViewData["queueName"] %></title></head>
<body>
  <h1>Канал <%: ViewData["channelName"] %>: очередь <%: ViewData["queueName"] %> за <%: ViewData["interval"] %> ч</h1>
</body>
</html>
