// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
using System.Collections.Generic;

namespace FlxConnectClient
{
    public class Product : IProduct
    {
        public Product(string productCode, ProductProfile profile)
        {
            ProductCode = productCode;
            Profile = profile;
            profile.Product = this;
        }

        public string ProductCode { get; }

        public string NotificationServer { get; set; }

        public ProductProfile Profile { get; }

        public ProductComm Comm { get; } = new ProductComm();

        // The stand-in server holds no notifications.
        public ICollection<string> NotificationCollectionCreate(bool update)
        {
            return new List<string>();
        }
    }
}
