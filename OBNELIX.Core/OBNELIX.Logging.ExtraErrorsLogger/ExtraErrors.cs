/*
 * Builds structured error descriptions for logging. ExtraErrorInfoCreator fills an ExtraErrorInfo
 * from a class name, an exception, a keyword, and optional details and method name, and ToString
 * renders these as one line. KeywordBaseException carries the same kind of keyword, plus a short
 * message, next to the full exception message.
 */
using System;

namespace OBNELIX.Logging.ExtraErrorsLogger
{
    public enum ExtraErrorKeyword
    {
        TaskCreation,
        CopyTo,
        DeleteFolder,
        DeleteItem,
        UpdateFolderInternal,
        GetAllCalDavFolders,
        FailedToRetrieveBatchOfItems,
        FindItemsInFolders,
        CreateFolder,
        CreateCalendar,
        GetFixedMailTo
    }

    public class ExtraErrorInfo
    {
        public string ClassName { get; set; }
        public string MethodName { get; set; }
        public ExtraErrorKeyword Keyword { get; set; }
        public string Details { get; set; }
        public string ExceptionType { get; set; }

        public override string ToString()
        {
            // Example: keyword CopyTo, class "Store", method "Save", a TimeoutException and
            // details "x" give "[CopyTo] Store.Save (TimeoutException) x". Null or empty details
            // add no trailing space.
            return string.Format("[{0}] {1}.{2} ({3}){4}", Keyword, ClassName, MethodName, ExceptionType,
                string.IsNullOrEmpty(Details) ? string.Empty : " " + Details);
        }
    }

    public static class ExtraErrorInfoCreator
    {
        public static ExtraErrorInfo GetExtraErrorInfo(string className, Exception ex, ExtraErrorKeyword keyword, string details = null, string methodName = null)
        {
            // A null exception leaves ExceptionType null, which ToString prints as empty
            // parentheses.
            return new ExtraErrorInfo
            {
                ClassName = className,
                MethodName = methodName,
                Keyword = keyword,
                Details = details,
                ExceptionType = ex?.GetType().Name
            };
        }
    }

    public class KeywordBaseException : Exception
    {
        public KeywordBaseException(string message, string shortMessage, ExtraErrorKeyword keyword)
            : base(message)
        {
            ShortMessage = shortMessage;
            Keyword = keyword;
        }

        public string ShortMessage { get; }

        public ExtraErrorKeyword Keyword { get; }
    }
}
