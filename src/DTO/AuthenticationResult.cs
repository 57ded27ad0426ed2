/*
 * Holds a numeric code, a message and a text data payload.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public class AuthenticationResult
    {
        public long Code { get; set; }

        public string Message { get; set; }

        public string Data { get; set; }
    }
}
