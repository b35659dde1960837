using FlxDotNetClient;
using JaldeMex.SesuBrick.DAD;
using Serilog;
using System;
using System.IO;

namespace JaldeMex.SesuDataCollectorBrick
{
    // Class to access the SESU profile data. It provides the client id, the virtual machine state
    // and the profile used to set, get and upload profile data.
    public class SesuDataCollector
    {
        // SESU data profile connect.
        private IConnect Connect { get; set; }

        // The profile class saving all data considering offline cases.
        public SesuDataCollectorProfile Profile { get; private set; }

        // Constructor taking directory for storage, UUID in format {A0003F42-F593-4D37-BEF4-80ADC9FB9DEC}
        public SesuDataCollector(DirectoryInfo storagePath, Guid productCode, string productVersion,
             string proxyAddress = null, System.Net.NetworkCredential proxyCredential = null)
        {
            // A missing directory is created before the version check below, so a call that then
            // throws for a bad version still leaves the directory behind.
            if (!storagePath.Exists)
            {
                Directory.CreateDirectory(storagePath.FullName); // If the directory does not exist create it
            }

            if (string.IsNullOrEmpty(productVersion))
            {
                throw new ArgumentException("productVersion can not be null or empty");
            }
            
            // The connect object keeps its files under this directory, and the profile below
            // shares the same directory for its XML copy.
            Connect = ConnectFactory.GetConnect(IdentityClient.IdentityData, storagePath.FullName);
            Log.Information("FNC Client ID: {0}", ClientId);
            Profile = new SesuDataCollectorProfile(Connect, storagePath, productCode, productVersion, proxyAddress, proxyCredential);
        }

        // Get the client id of the current product connected
        public string ClientId => Connect.ClientId;

        /// <summary>
        /// Evaluated on every read; each read opens and disposes a fresh licensing object.
        /// </summary>
        public bool IsVirtualMachine => DetermineVirtualMachine();

        private bool DetermineVirtualMachine()
        {
            using (ILicensing licensing = LicensingFactory.GetLicensing(IdentityClient.IdentityData))
            {
                // Only an explicit Virtual type counts as a virtual machine; Desktop and any other
                // or unknown type report false.
                return licensing.LicenseManager.VirtualMachineType switch
                {
                    MachineTypeEnum.Desktop => false,
                    MachineTypeEnum.Virtual => true,
                    _ => false,
                };
            }
        }
    }
}
