/*
 * Maps each folder type to a one-element list of Yahoo DAV base URLs and builds a new list on
 * every call.
 */
using System;
using System.Collections.Generic;
using OBNELIX.Clients.CalDav.Data;
using OBNELIX.Clients.CalDav.Interface;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients.Yahoo
{
	public class InternalBaseUrlProvider : IBaseUrlProvider
	{
		#region IBaseUrlProvider Members

		public ICollection<CalDavBaseUrl> GetBaseUrlsByType(FolderType type)
		{
			switch (type)
			{
				case FolderType.Calendar:
				// Tasks fall through to the calendar case, so both get the same CalDAV entry and
				// server type.
				case FolderType.Tasks:
				{
					return new List<CalDavBaseUrl>
					{
						new CalDavBaseUrl
						{
							// A non-null OBNELIX_YAHOO_URL value replaces the default address;
							// when the variable is unset, the fixed URL is used.
							BaseUrl = Environment.GetEnvironmentVariable("OBNELIX_YAHOO_URL") ?? "https://caldav.calendar.yahoo.com/dav/",
							ServerType = ServerType.PerUser,
							ExtractUserPrincipalFirst = true
						}
					};
				}
				case FolderType.Contacts:
				{
					return new List<CalDavBaseUrl>
					{
						new CalDavBaseUrl
						{
							BaseUrl = "https://carddav.address.yahoo.com/dav/",
							ServerType = ServerType.Other,
							ExtractUserPrincipalFirst = true
						}
					};
				}
				default:
				{
					throw new ArgumentOutOfRangeException();
				}
			}
		}

		#endregion
	}
}
