/*
 * Enumerates HTTP verbs plus an Unknown member, numbered upward from zero.
 */
namespace AzureCustomerWebsite
{
  public enum HttpMethod
  {
    Get = 0,
    Post,
    Put,
    Delete,
    Options,
    Patch,
    Unknown,
  }
}
