/*
 * Reads the organizer and attendees of a parsed iCalendar event into the sync model. Attendees are
 * sorted into required and optional lists by their ROLE parameter. The organizer is marked as the
 * user's own when its address equals the account name given at construction. Both extract methods
 * return the extractor, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DDay.iCal;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public class MeetingExtractor
	{
		private readonly string accountName;

		public MeetingExtractor(string accountName)
		{
			this.accountName = accountName;
		}

		public static string ToEmail(Uri address)
		{
			var value = address?.OriginalString;
			return value != null && value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? value.Substring(7) : value;
		}

		public MeetingExtractor ExtractAttendees(IEvent source, FTEvent target)
		{
			// Both lists restart as null, not empty, so an event without attendees leaves them
			// null; a list is created with its first attendee.
			target.RequiredAttendees.FieldValue = null;
			target.OptionalAttendees.FieldValue = null;
			// Attendees without an address are skipped.
			foreach (var attendee in source.Attendees.Where(x => x.Value != null))
			{
				// ROLE defaults to REQ-PARTICIPANT (RFC 5545 3.2.16)
				var role = attendee.Parameters.Get("ROLE");
				var field = role == null || AttendeeRoles.IsRequired(role) ? target.RequiredAttendees : target.OptionalAttendees;
				if (field.FieldValue == null)
				{
					field.FieldValue = new List<FTAttendee>();
				}
				field.FieldValue.Add(new FTAttendee { Email = ToEmail(attendee.Value), DisplayName = attendee.Parameters.Get("CN") });
			}
			return this;
		}

		public MeetingExtractor ExtractOrganizer(IEvent source, FTEvent target)
		{
			var organizer = source.Organizer;
			var email = ToEmail(organizer?.Value);
			// An organizer without an address gives a null field.
			target.Organizer.FieldValue = email == null ? null : new FTOrganizer
			{
				Email = email,
				DisplayName = organizer.Parameters.Get("CN"),
				IsSelf = string.Equals(email, accountName, StringComparison.OrdinalIgnoreCase)
			};
			return this;
		}
	}
}
