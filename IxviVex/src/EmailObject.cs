/*
 * Holds the three values serialised as the JSON body of an email request.
 */
namespace IxviVex
{
    public class EmailObject
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string BodyText { get; set; }
    }
}
