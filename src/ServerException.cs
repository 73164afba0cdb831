/*
 * Defines an exception that carries an integer status code with its message, optionally wrapping
 * an inner exception as the cause.
 */
using System;


namespace AzureCustomerWebsite
{
  public class ServerException : Exception {

    public int StatusCode { get; set; }

    public ServerException(int statusCode, string message)
      : base(message)
    {
      this.StatusCode = statusCode;
    }

    public ServerException(int statusCode, string message, Exception innerException)
      : base(message, innerException)
    {
      this.StatusCode = statusCode;
    }
  }
}
