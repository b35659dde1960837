// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
using FlxConnectClient;

namespace FlxDotNetClient
{
    public interface IConnect
    {
        string ClientId { get; }

        IProduct GetProduct(string productCode);

        IProduct RegisterProduct(string productCode, string productVersion, object unused1, object unused2);

        void UnregisterProduct(IProduct product);
    }
}
