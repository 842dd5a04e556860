<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<%-- The diagram of one queue over the chosen interval. --%>
<html>
<head><title>Очередь <%: ViewData["queueName"] %></title></head>
<body>
  <h1>Канал <%: ViewData["channelName"] %>: очередь <%: ViewData["queueName"] %> за <%: ViewData["interval"] %> ч</h1>
</body>
</html>
