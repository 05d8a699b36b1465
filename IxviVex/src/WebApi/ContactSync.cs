/*
 * Defines two plain data classes, each carrying only a settable string id.
 */
namespace IxviVex.WebApi
{
    public class ContactID
    {
        public string id { get; set; }
    }

    public class ActRecord
    {
        public string id { get; set; }
    }
}
