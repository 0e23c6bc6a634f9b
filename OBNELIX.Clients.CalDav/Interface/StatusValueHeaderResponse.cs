/*
 * One HTTP response with its status code, body text and headers; always reports the
 * StatusValueHeader type.
 */
using System.Net;

namespace OBNELIX.Clients.CalDav.Interface
{
   public class StatusValueHeaderResponse :IResponse
   {
      public HttpStatusCode StatusCode { get; set; }
      public string ResponseValue { get; set; }
      public WebHeaderCollection Headers { get; set; }


      public ResponseType ResponseType
      {
         get { return ResponseType.StatusValueHeader; }
      }
   }
}
