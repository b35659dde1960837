// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
namespace FlxDotNetClient
{
    public enum MachineTypeEnum
    {
        Desktop,
        Virtual,
    }
}
