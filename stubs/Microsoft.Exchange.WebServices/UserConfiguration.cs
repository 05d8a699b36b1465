// Stand-in for the EWS Managed API's user configurations: named XML data kept on a folder of the
// mailbox file, under the folder's "configurations" (name -> XML text), e.g. the "CategoryList"
// that the Calendar folder holds.
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum UserConfigurationProperties { All }

    public class UserConfiguration
    {
        readonly ExchangeService service;
        readonly string name;
        readonly FolderId parentFolderId;

        UserConfiguration(ExchangeService service, string name, FolderId parentFolderId)
        {
            this.service = service;
            this.name = name;
            this.parentFolderId = parentFolderId;
        }

        public byte[] XmlData { get; set; }

        public static UserConfiguration Bind(ExchangeService service, string name, FolderId parentFolderId, UserConfigurationProperties properties)
        {
            string xml = null;
            if (service.Open(parentFolderId.Mailbox).Folder(parentFolderId).Configurations?.TryGetValue(name, out xml) != true)
                throw new ServiceResponseException("The specified object was not found in the store.");
            return new UserConfiguration(service, name, parentFolderId) { XmlData = Encoding.UTF8.GetBytes(xml) };
        }

        public void Update()
        {
            var store = service.Open(parentFolderId.Mailbox);
            store.Folder(parentFolderId).Configurations[name] = Encoding.UTF8.GetString(XmlData).TrimStart('\uFEFF');
            store.Save();
        }
    }
}
