/*
 * Carries a failure's message, exception message, exception type and stack trace as plain text
 * properties.
 */
namespace IxviVex.WebApi
{
    public class AuthoriseException
    {
        public string message { get; set; }
        public string exceptionMessage { get; set; }
        public string exceptionType { get; set; }
        public string stackTrace { get; set; }
    }
}
