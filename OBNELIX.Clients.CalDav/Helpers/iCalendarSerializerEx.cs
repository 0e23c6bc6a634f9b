/*
 * Wraps the DDay.iCal serializer with this code's text passes. Serialized output has its
 * placeholder tokens turned back into iCalendar escapes. Input may first have escapes swapped for
 * placeholders, then gets the field repairs and the DTEND-to-DUE rename before it is parsed from a
 * UTF-8 stream.
 */
using System.IO;
using System.Text;
using DDay.iCal;
using DDay.iCal.Serialization.iCalendar;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public class iCalendarSerializerEx : iCalendarSerializer
	{
		public iCalendarSerializerEx()
		{

		}

		public iCalendarSerializerEx(IICalendar iCal)
			: base(iCal)
		{

		}
		public override string SerializeToString(object obj)
		{
			return iCalendarStringHelper.VariablesToICal(base.SerializeToString(obj));
		}

		public object Deserialize(string serialized, bool fixSlashesAndNewLine)
		{
			var fixedInsertion = iCalendarStringHelper.FixDue(
				iCalendarStringHelper.FixEmptyOrBrokenFields(
					fixSlashesAndNewLine ? iCalendarStringHelper.iCalToVariables(serialized) : serialized));

			var stream = new MemoryStream(Encoding.UTF8.GetBytes(fixedInsertion));

			return base.Deserialize(stream, Encoding.UTF8);
		}
	}
}
