// Placeholder: the real identity data is generated for the publisher and is not part of these
// sources. This blank stands in for it so that the library builds; it holds no key or identity.
namespace JaldeMex.SesuBrick.DAD
{
    public static class IdentityClient
    {
        public static readonly byte[] IdentityData = new byte[0];
    }
}
