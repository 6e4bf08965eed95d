using System.Net;

/// <summary>
/// Container for holding HTTP Response information
/// </summary>
public struct HttpResponseBlock
{
    /// <summary>
    /// A default instance has status code 0, which matches no HttpStatusCode member, and a null
    /// response.
    /// </summary>
    public HttpStatusCode code;
    public string response;
}
