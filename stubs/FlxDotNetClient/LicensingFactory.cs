// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
namespace FlxDotNetClient
{
    public static class LicensingFactory
    {
        // The identity data is not checked by the stand-in.
        public static ILicensing GetLicensing(byte[] identityData)
        {
            return new Licensing();
        }
    }
}
