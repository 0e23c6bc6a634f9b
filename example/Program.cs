/*
 * Command-line example taking a user name, password and CalDAV server address. It wraps them in a
 * provider description and gets the client from a CalDAV event provider. It prints the account id
 * and existing calendars, then creates a temporary calendar and adds one event tomorrow from 09:00
 * to 10:00 UTC. Finally it reads that calendar's events back and deletes the calendar. It exits
 * with 1 on wrong arguments and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIX.ClientFactory;
using OBNELIX.Clients.CalDav;
using OBNELIX.Model.SyncItems;
using OBNELIX.Providers.Base;
using OBNELIX.Providers.CalDav;

// The host's part: an account, a provider for its calendars, and a few calls on the provider's client.
if (args.Length != 3)
{
    Console.WriteLine("usage: dotnet run --project example -- USER PASSWORD CALDAV-URL");
    return 1;
}

var description = new ProviderDescription
{
    MetastoreId = Guid.NewGuid(),
    ReplicaDescription = args[0],
    SyncAccount = new SyncAccount { SyncSystem = SyncSystem.CalDav, UserName = args[0], Password = args[1], Url = args[2] },
};
// The cast relies on the client having been built for the CalDav sync system set in the account
// above.
var client = (CalDavClient)new CalDavEventProvider(description, new ClientCollection()).Client;
Console.WriteLine($"Logged on as {client.ClientId}");
foreach (var folder in client.FetchFolders())
    Console.WriteLine($"Calendar: {folder.DisplayName}");

var calendar = client.CreateFolder(new FolderInfo(FolderType.Calendar, "Example", null, null, null, false, false, AccessRights.Owner, null));
Console.WriteLine($"Created calendar {calendar.DisplayName}");

// Midnight UTC today, plus one day and nine hours, gives 09:00 UTC tomorrow. Both time zones are
// set to UTC to match.
var start = DateTime.UtcNow.Date.AddDays(1).AddHours(9);
var item = new FTEvent();
item.Subject.FieldValue = "Planning meeting";
item.Notes.FieldValue = new FTNotes("Agenda: next release");
item.Location.FieldValue = "Room 1";
item.StartDateTime.FieldValue = start;
item.EndDateTime.FieldValue = start.AddHours(1);
item.StartTimeZone.FieldValue = TimeZoneInfo.Utc;
item.EndTimeZone.FieldValue = TimeZoneInfo.Utc;
client.AddItemFromProvider(item, calendar, 0);

// Fetches only from the new calendar. Cast throws if any returned item is not an FTEvent.
foreach (FTEvent fetched in client.FetchItems(new List<FolderInfo> { calendar }, null).Cast<FTEvent>())
    Console.WriteLine($"Event: {fetched.Subject.FieldValue} at {fetched.Location.FieldValue}, {fetched.StartDateTime.FieldValue:u} - {fetched.EndDateTime.FieldValue:u}");

client.DeleteFolder(calendar);
Console.WriteLine($"Deleted calendar {calendar.DisplayName}");
return 0;
