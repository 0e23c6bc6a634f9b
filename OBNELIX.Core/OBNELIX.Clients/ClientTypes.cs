/*
 * Shared contracts for service clients: the server description with its name/value settings, an
 * empty fetch options type, and the exception types that tell failure kinds apart.
 * RequestExecutionManager throws the unauthorized, unavailable, conflict and incompatible ones, so
 * callers can catch them by type.
 */
using System;
using System.Collections.Generic;

namespace OBNELIX.Clients
{
    public interface IServerInfo
    {
        string UniqueMailboxId { get; }

        List<Setting> Settings { get; }
    }

    public class Setting
    {
        public Setting(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class FetchOptions
    {
    }

    public class ItemNotFoundException : Exception
    {
        public ItemNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Keeps the last failure as its inner exception, which holds the original cause after retries
    /// run out.
    /// </summary>
    public class ServiceUnavailableException : Exception
    {
        public ServiceUnavailableException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class UnauthorizedAccessToServiceException : Exception
    {
        public UnauthorizedAccessToServiceException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Derives from the unauthorized exception, so a handler for that type also catches this one.
    /// </summary>
    public class UnauthorizedTwoStepVerificationEnabledException : UnauthorizedAccessToServiceException
    {
        public UnauthorizedTwoStepVerificationEnabledException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Carries a fixed message, so it takes no constructor arguments.
    /// </summary>
    public class TwoStepVerificationMustBeEnabledException : Exception
    {
        public TwoStepVerificationMustBeEnabledException()
            : base("Access was refused: the account must have two-step verification enabled and use an application password.")
        {
        }
    }

    /// <summary>
    /// Keeps the numeric HTTP status beside the message for callers that branch on it.
    /// </summary>
    public class HTTP4XXErrorCodeException : Exception
    {
        public HTTP4XXErrorCodeException(int statusCode, string message, Exception inner)
            : base(message, inner)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    public class HTTP5XXErrorCodeException : Exception
    {
        public HTTP5XXErrorCodeException(int statusCode, string message, Exception inner)
            : base(message, inner)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    public class ConflictingCalendarEventException : Exception
    {
        public ConflictingCalendarEventException(string message)
            : base(message)
        {
        }
    }

    public class IncompatibleCalendarEventException : Exception
    {
        public IncompatibleCalendarEventException(string message)
            : base(message)
        {
        }
    }
}
