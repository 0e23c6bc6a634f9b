/*
 * Result codes for service calls: each Response pairs one item with its own code, and
 * ResponseCollection adds a code for the whole set.
 */
using System.Collections.Generic;

namespace OBNELIX.Clients.Data
{
    public enum ResponseResult
    {
        Success,
        InternalError,
        ItemDataInvalid
    }

    public class Response<T>
    {
        public ResponseResult ErrorCode { get; set; }

        public T Item { get; set; }
    }

    public class ResponseCollection<T> : List<Response<T>>
    {
        public ResponseResult ErrorCode { get; set; }
    }
}
