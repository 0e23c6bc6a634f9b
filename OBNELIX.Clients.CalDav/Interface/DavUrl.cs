/*
 * URL state that DavServer fills in and refines during logon discovery.
 */
using System;

namespace OBNELIX.Clients.CalDav.Interface
{
   public class DavUrl
   {
      public string BaseUrl { get; set; }
      public Uri WorkingUrl { get; set; }
      public string UserPrincipal { get; set; }
      public string RootCollectionID { get; set; }
   }
}
