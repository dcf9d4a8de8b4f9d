// Stands in for the CoAP library's code and option enums (RFC 7252 numbers).
namespace CoAP
{
    public enum Method
    {
        GET = 1,
        POST = 2,
        PUT = 3,
        DELETE = 4
    }

    /// <summary>Response codes as class * 32 + detail.</summary>
    public enum StatusCode
    {
        Created = 65,
        Deleted = 66,
        Changed = 68,
        Content = 69,
        BadRequest = 128,
        NotFound = 132,
        ServiceUnavailable = 163
    }

    public enum OptionType
    {
        Observe = 6,
        UriPort = 7,
        LocationPath = 8,
        UriPath = 11,
        UriQuery = 15
    }
}
