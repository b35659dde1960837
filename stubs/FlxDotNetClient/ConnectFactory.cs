// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
namespace FlxDotNetClient
{
    public static class ConnectFactory
    {
        // The identity data is not checked by the stand-in.
        public static IConnect GetConnect(byte[] identityData, string dataPath)
        {
            return new Connect(dataPath);
        }
    }
}
