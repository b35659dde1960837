// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
using System.Collections.Generic;

namespace FlxConnectClient
{
    public interface IProduct
    {
        string NotificationServer { get; set; }

        ProductProfile Profile { get; }

        ProductComm Comm { get; }

        ICollection<string> NotificationCollectionCreate(bool update);
    }
}
