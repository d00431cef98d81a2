/*
 * Exception that carries a message and, optionally, the HTTP status code of the failed call.
 */
using System;
using System.Net;

namespace SytaNo.Services;

public sealed class ApiException : Exception
{
    public ApiException(string message, HttpStatusCode? statusCode = null)
        : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Null when the constructor got no status code.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
}
