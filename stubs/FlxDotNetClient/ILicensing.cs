// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
using System;

namespace FlxDotNetClient
{
    public interface ILicensing : IDisposable
    {
        LicenseManager LicenseManager { get; }
    }
}
