using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxviVex.Graph
{
    /// <summary>
    /// One page of a Graph list, read from its JSON text.
    /// </summary>
    public class GraphCollectionResponse<T>
    {
        /// <summary>
        /// Missing JSON members stay null. NextLink is null on the last page.
        /// </summary>
        public GraphCollectionResponse(string json)
        {
            JsonConvert.PopulateObject(json, this);
        }

        [JsonProperty("value")]
        public List<T> Value { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    public class GroupsCollectionResponse : GraphCollectionResponse<Microsoft.Graph.Group>
    {
        public GroupsCollectionResponse(string json) : base(json) { }
    }

    public class OrgContactCollectionResponse : GraphCollectionResponse<Microsoft.Graph.OrgContact>
    {
        public OrgContactCollectionResponse(string json) : base(json) { }
    }

    public class UserMemberOfCollectionResponse : GraphCollectionResponse<Microsoft.Graph.Group>
    {
        public UserMemberOfCollectionResponse(string json) : base(json) { }
    }

    public class UserContactsCollectionResponse : GraphCollectionResponse<Microsoft.Graph.Contact>
    {
        public UserContactsCollectionResponse(string json) : base(json) { }
    }
}
