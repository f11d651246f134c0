namespace MelveRo.Salla.Api;

/// <summary>Error from the Store API, with its status code.</summary>
public sealed class StoreApiException : Exception
{
    public int StatusCode { get; }
    /// <summary>
    /// Stores the status code exactly as given, without any range check.
    /// </summary>
    public StoreApiException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
}
