/*
 * Serves the transit channel's HTTP endpoint as an MVC controller. The default GET action passes
 * WSDL requests to Files, which returns a .wsdl or .xsd file from the site's mapped path. When the
 * channel sets a replace pattern, Files rewrites that pattern to the request's authority.
 * OnException logs any exception that escapes an action and turns it into a 500, and Files turns
 * its own failures into a 500 the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Text;
using Allabex.RemoteMessaging.Services.Web;
using System.Net;

namespace Allabex.TransitService.Addin
{
  /// <summary>
  /// Контроллер http сервиса Transit
  /// </summary>  
  public sealed class ServiceController : ServiceMvcHandlerBase<ServiceChannel>
  {     
    /// <summary>
    /// Имя контроллера
    /// </summary>
    public static string ControllerName
    {
      get { return "Service"; }
    }
    /// <summary>
    /// Имя деффолтного метода контроллера
    /// </summary>
    public static string DefaultActionName
    {
     get { return "RedirectToAdmin"; }
    }
    /// <summary>
    /// Формируем ссылку на имя контроллера для дальнейших построителей роутинга 
    /// </summary>
    /// <returns>Ссылка на имя контроллера</returns>
    protected override string GetControllerName()
    {
      return ControllerName;
    }
    /// <summary>
    /// Обработка ошибки при построении сервиса
    /// </summary>
    /// <param name="errorContext">Контекст ошибки</param>
    protected override void OnException(ExceptionContext errorContext)
    {
      LogError(errorContext.Exception);
      var statusDescription = errorContext.Exception.Message;      
      errorContext.Result = new HttpStatusResult(HttpStatusCode.InternalServerError, statusDescription);
      // Marking the exception handled stops MVC from rethrowing it, so the client gets the 500
      // with the exception message as its status description.
      errorContext.ExceptionHandled = true;
      base.OnException(errorContext);
    }
    /// <summary>
    /// Метод листинга контроллера
    /// </summary>
    /// <returns>Результат</returns>
    [AcceptVerbs("GET")]    
    public ActionResult RedirectToAdmin()
    {
      // When WSDL is disabled, a stub empty.wsdl still goes through Files, so it gets the same
      // extension and existence checks; any other GET gets a null result.
      return HttpContext.Request.IsWsdlRequest() ? Channel.Settings.WsdlEnabled 
        ? Files(Channel.Settings.WsdlFile) : Files("empty.wsdl"): null;      
    }
    /// <summary>
    /// Действие для получения файлов
    /// </summary>
    /// <param name="name">Имя и путь файла</param>
    /// <returns>Результат выполнения метода</returns>
    [AcceptVerbs("GET", "POST")]    
    public ActionResult Files(string name)
    {      
        try
        {
            var fileExtensions = new[] {".wsdl", ".xsd" };
            var requestUrl = HttpContext.Request.Url;          
            var filename = Path.GetFileName(name);
            // The extension must match exactly, so a file named "a.WSDL" gets the same 404 as a
            // missing file.
            if (!fileExtensions.Contains(Path.GetExtension(filename)) || !System.IO.File.Exists(HttpContext.Server.MapPath(name)))
            {
                return new HttpStatusResult(System.Net.HttpStatusCode.NotFound, "Файл " + name + " не найден!");
            }  
            if (fileExtensions.Contains(Path.GetExtension(filename)) && !string.IsNullOrEmpty(Channel.Settings.ReplaceOutFilePattern) && requestUrl != null)
            {
                string file;
                Encoding encoding;
                using (StreamReader sr = new StreamReader(HttpContext.Server.MapPath(name)))
                {                   
                    encoding = sr.CurrentEncoding;
                    file = sr.ReadToEnd();
                    sr.Close();
                }                
                // For example, with the pattern "{HOST}", each occurrence becomes the request's
                // host, plus its port when that is not the scheme's default.
                file = file.Replace(Channel.Settings.ReplaceOutFilePattern, requestUrl.Authority);
                return File(encoding.GetBytes(file), "application/xml", filename);
            }                           
            // Reached when no pattern is configured or the request URL is null; the file is sent
            // unchanged.
            return File(HttpContext.Server.MapPath(name), "application/octet-stream", filename);
        }        
        catch (Exception ex)
        {
            LogError("Ошибка при приеме запроса на загрузку файла", ex);
            return new HttpStatusResult(System.Net.HttpStatusCode.InternalServerError, ex.ToString());
        }               
    }
  }
}
