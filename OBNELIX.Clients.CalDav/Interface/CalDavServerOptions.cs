/*
 * Holds the HTTP methods a server allows and answers membership checks.
 */
using System.Collections.Generic;

namespace OBNELIX.Clients.CalDav.Interface
{
   public class CalDavServerOptions
   {
      public HashSet<string> Options { get; set; }

      public bool SupportsOption(string option)
      {
         // Case-insensitive when the set comes from DavServer.GetOptions.
         return Options.Contains(option);
      }
   }
}
