/*
 * Prepares an outgoing WebRequest for a DAV server from the injected resource provider: the user
 * name and password go in both as NetworkCredential and as a ready Basic Authorization header, and
 * HTTP requests also get the provider's User-Agent.
 */
using System;
using System.Net;
using System.Text;
using OBNELIX.Clients.CalDav.Interface;

namespace OBNELIX.Clients.CalDav.Authorization
{
	public class DavConnectionAuthorization : IConnection
	{
		public DavConnectionAuthorization(IConnectionResourceProvider resources)
		{
			ConnectionResources = resources;
		}

		public IConnectionResourceProvider ConnectionResources { get; }

		/// <summary>
		/// Changes the given request in place and returns that same object.
		/// </summary>
		public WebRequest Authorize(WebRequest request)
		{
			var userName = ConnectionResources.UserName;
			var password = ConnectionResources.Password;
			request.Credentials = new NetworkCredential(userName, password);
			request.PreAuthenticate = true;
			// basic credentials go with the first request, without waiting for the server's challenge
			request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));

			// Only an HttpWebRequest gets the User-Agent; any other WebRequest comes back with its
			// credentials alone.
			var httpRequest = request as HttpWebRequest;
			if (httpRequest != null)
				httpRequest.UserAgent = ConnectionResources.UserAgent;

			return request;
		}
	}
}
