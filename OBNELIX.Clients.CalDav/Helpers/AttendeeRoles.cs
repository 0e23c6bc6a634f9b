/*
 * Names the attendee role values and counts both required participants and the chair as required.
 */
using System.Linq;

namespace OBNELIX.Clients.CalDav.Helpers
{
    public static class AttendeeRoles
    {
        public static string Required = "REQ-PARTICIPANT";
        public static string Optional = "OPT-PARTICIPANT";
        public static string Chair = "CHAIR";

        /// <summary>
        /// Declared after the fields it reads, because static initializers run in textual order.
        /// </summary>
        private static string[] requiredValues = new[] { Required, Chair };
        public static bool IsRequired(string role) {
            return requiredValues.Any(r => EqualityHelper.StringEquals(role, r));
        }
    }
}
