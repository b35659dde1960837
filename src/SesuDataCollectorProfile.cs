/*
 * Keeps profile data as group, name and value entries in an XML file in the storage directory, and
 * mirrors each write into the profile of a product registered through the connection. The
 * constructor loads that file into a dictionary and builds an HttpClient, optionally through a
 * proxy, whose base address is the server URL from the registry or the production URL. Each create
 * and each upload call registers the product again first, so Product stays null until one of those
 * calls runs. Create and remove calls rewrite the whole file, while reads use only the in-memory
 * dictionary.
 */
using FlxConnectClient;
using FlxDotNetClient;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.AccessControl;

namespace JaldeMex.SesuDataCollectorBrick
{
    public class SesuDataCollectorProfile : IDisposable
    {
        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE, opened in the 32-bit registry view, whose ServerUrl
        /// value replaces the production URL in GetServerUrl.
        /// </summary>
        internal static readonly string ClientApiUrlRegistryKeyName = "Software\\JaldeMex\\Software Update\\";
        internal static readonly string ServerUrlRegistryValueName = "ServerUrl";
        public static readonly string ProductionFncUrl = "https://sesu.example";
        public static readonly string PreProductionFncUrl = "https://www.update-pp.dev.example";

        /// <summary>
        /// CheckProfileGroupString and CheckProfileNameString enforce these two limits by throwing;
        /// a 51-character group or name is rejected.
        /// </summary>
        private const int MaxGroupNameLength = 50;
        private const int MaxValueNameLength = 50;
        /// <summary>
        /// CreateProfileData enforces this limit by truncating the value, but
        /// CreateProfileDataUnsafe does not check it.
        /// </summary>
        public const int MaxProfileDataValueLength = 2000;
        /// <summary>
        /// Built as "DAD_" plus the braced, upper-case GUID, then "_" and the product version
        /// unchanged, then ".xml", so each product and version pair gets its own file.
        /// </summary>
        private readonly string StorageFilePath;
        private readonly string ProductCode;
        private readonly string ProductVersion;

        // HttpClient pointed at the server URL
        private readonly HttpClient Client;
        /// <summary>
        /// Set only when a proxy address is given and null otherwise, which is why Dispose checks
        /// it.
        /// </summary>
        private readonly HttpClientHandler ClientHandler;

        // This is the SDC connection
        private IConnect Connect { get; set; }
        /// <summary>
        /// Replaced by RegisterProduct on every create and upload call.
        /// </summary>
        private IProduct Product { get; set; }
        private string ProxyAddress { get; set; }
        private System.Net.NetworkCredential ProxyCredential { get; set; }

        // This is the list of all profile data groups that correspond to profile data lists in DAD
        private SerializableDictionary<string, ProfileGroup> _profileGroups;

        internal SesuDataCollectorProfile(IConnect connect, DirectoryInfo storageDirectory, Guid productCode, string productVersion,
            string proxyAddress = null, System.Net.NetworkCredential proxyCredential = null)
        {
            StorageFilePath = Path.Combine(storageDirectory.FullName, $"DAD_{productCode.ToString("B").ToUpperInvariant()}_{productVersion}.xml");

            // This braced, upper-case form of the GUID is the code the product is registered under
            // with the connection.
            ProductCode = productCode.ToString("B").ToUpperInvariant();
            ProductVersion = productVersion;
            Connect = connect;
            ProxyAddress = proxyAddress;
            ProxyCredential = proxyCredential;
            Log.Information($"ctor SesuDataCollectorProfile: StorageFilePath is {StorageFilePath}");
            Log.Information($"ctor SesuDataCollectorProfile: ProxyAddress is {ProxyAddress}");
            // Runs before the HttpClient is built; a missing or unreadable file leaves an empty
            // dictionary instead of failing the constructor.
            LoadProfileGroups();
            // The handler receives only the proxy address; the proxy credential is applied only to
            // the product's communication settings in RegisterProduct.
            if (ProxyAddress != null) 
            {
                ClientHandler = new HttpClientHandler
                {
                    Proxy = new WebProxy(ProxyAddress, false),
                    UseProxy = true,
                };
                Client = new HttpClient(ClientHandler);
            }
            else
            {
                Client = new HttpClient();
            }
            // The server URL is read here once for the client, and RegisterProduct reads it again
            // on each call.
            Client.BaseAddress = new Uri(GetServerUrl());
        }

        /// <summary>
        /// Creates the empty dictionary before reading, so a first run without a file or a file
        /// that fails to deserialize gives an empty profile; the exception is only logged.
        /// </summary>
        private void LoadProfileGroups()
        {
            _profileGroups = new SerializableDictionary<string, ProfileGroup>();
            try
            {
                // FileShare.Read lets other readers open the file while it is being deserialized.
                using (FileStream fs = new FileStream(StorageFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(SerializableDictionary<string, ProfileGroup>));
                    _profileGroups = (SerializableDictionary<string, ProfileGroup>)serializer.Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "LoadProfileGroups: exception caught");
            }
        }

        /// <summary>
        /// FileMode.Create truncates any existing file, so the whole dictionary is rewritten each
        /// time. Failures are only logged, so callers are not told, and the in-memory changes
        /// remain.
        /// </summary>
        public void SaveProfileGroups()
        {
            try
            {
                using (FileStream fs = new FileStream(StorageFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Reads the new file's access control list and writes the same list back.
                    var fSecurity = fs.GetAccessControl();
                    fs.SetAccessControl(fSecurity);
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(SerializableDictionary<string, ProfileGroup>));
                    serializer.Serialize(fs, _profileGroups);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SaveProfileGroups: exception caught");
            }
        }
        /// <summary>
        /// Any existing registration under the same code is removed first, so repeated calls leave
        /// one registration whose settings come from this object: demographics off and the
        /// constructor's proxy address and credential.
        /// </summary>
        private void RegisterProduct(string productCode, string productVersion)
        {
            if(Connect.GetProduct(productCode) != null)
            {
                Connect.UnregisterProduct(Connect.GetProduct(productCode));
            }
            Product = Connect.RegisterProduct(productCode, productVersion, null, null);
            Product.NotificationServer = GetServerUrl();
            Product.Profile.DemographicsAllowed = false;
            Product.Comm.ProxyUseDefaultCredentials = true;
            Product.Comm.ProxyServer = ProxyAddress;
            Product.Comm.ProxyCredentials = ProxyCredential;
        }
        /// <summary>
        /// Falls back to the production URL in three ways: when the key is missing, when the value
        /// is missing (the GetValue default), and when any exception occurs, for example when
        /// access is denied.
        /// </summary>
        public static string GetServerUrl()
        {
            string serverUrl = ProductionFncUrl;
            try
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey appKey = localKey.OpenSubKey(ClientApiUrlRegistryKeyName, false))
                    {
                        if (appKey != null)
                        {
                            serverUrl = appKey.GetValue(ServerUrlRegistryValueName, ProductionFncUrl).ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                serverUrl = ProductionFncUrl;
            }
            return serverUrl;
        }

        // Function to create profiledata.
        // Empty values are stored as "#empty", values longer than the maximum length are truncated.
        // Function throws if group or name being passed are null, empty or too long.
        public void CreateProfileData(string group, string name, string value)
        {
            CheckProfileGroupString(group);
            CheckProfileNameString(name);
            
            // For example, "" is stored as "#empty", and a 2500-character value keeps only its
            // first 2000 characters.
            if (string.IsNullOrEmpty(value))
            {
                value = "#empty";

            }
            if (value.Length > MaxProfileDataValueLength)
            {
                value = value.Substring(0, MaxProfileDataValueLength);
            }
            // The checks and changes above are done only here; the Unsafe method itself rejects
            // nothing but a null or empty value.
            CreateProfileDataUnsafe(group, name, value);
        }
        /// <summary>
        /// Accepts any group and name and values of any length, so group and name limits apply only
        /// to callers that go through CreateProfileData.
        /// </summary>
        public void CreateProfileDataUnsafe(string group, string name, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("One of the input parameters is bad: " + "value is null or empty for name " + name);
            }

            // An error from registration or SetItem is only logged, and the local file is still
            // updated below.
            try
            {
                RegisterProduct(ProductCode, ProductVersion);
                Product.Profile.SetItem(group, name, value);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to set profile item");
            }

            // Save the profile data in file
            try
            {
                // Check if item group exists
                if (_profileGroups.ContainsKey(group))
                {
                    var pGroup = _profileGroups[group];

                    // Check if item name exists
                    if (pGroup.Values.ContainsKey(name))
                    {
                        // Check if new value is different to stored value
                        if (!pGroup.Values[name].Value.Equals(value))
                        {
                            pGroup.Values[name].Value = value;
                            pGroup.Values[name].IsAlreadyUploaded = false;
                        }
                    }
                    else
                    {
                        pGroup.Values.Add(name, new ProfileValue() { Value = value, IsAlreadyUploaded = false });
                    }
                }
                else
                {
                    ProfileGroup newPGroup = new ProfileGroup();
                    newPGroup.Values.Add(name, new ProfileValue() { Value = value, IsAlreadyUploaded = false });

                    _profileGroups.Add(group, newPGroup);
                }

                // save in any case
                SaveProfileGroups();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception after Product.Profile.SetItem");
            }
        }

        /// <summary>
        /// Reads only the dictionary loaded from the file and changed by this object. It returns
        /// null when the group or the name is missing, and returns "#empty" as stored for values
        /// that were empty.
        /// </summary>
        public string GetProfileDataValue(string group, string name)
        {
            string retVal = null;
            CheckProfileGroupString(group);
            CheckProfileNameString(name);

            if (_profileGroups.ContainsKey(group))
            {
                var pGroup = _profileGroups[group];
                if (pGroup.Values.ContainsKey(name))
                {
                    retVal = pGroup.Values[name].Value;
                }
            }
            return retVal;
        }

        // Function to upload the profiledata via the registered product's profile upload.
        public void UploadProfileData(bool uploadAll = false)
        {
            // SUT DAD expects that the product is always registered for committing profile data.
            RegisterProduct(ProductCode, ProductVersion);

            Serilog.Log.Information("SUT profile upload: PRE: Checking notifications for product CODE {ProductCode}, VERSION {ProductVersion}", ProductCode, ProductVersion);
            // The notifications are used only for logging: a null or empty collection gives a
            // warning, but the upload still runs.
            var notifications = Product.NotificationCollectionCreate(true);
            if(notifications == null || notifications.Count == 0)
            {
                Serilog.Log.Warning("SUT profile upload: Unable to get notifications! Upload will probably fail!");
            }
            Serilog.Log.Information("SUT profile upload: Got {Count} notifications for product, uploading data NOW! Profile: {Profile}",
                notifications != null ? notifications.Count : 0, Product.Profile.ToString());
            // Passes uploadAll unchanged to the product profile's upload.
            Product.Profile.Upload(uploadAll);
        }

        /// <summary>
        /// Removes the group with all its values from the dictionary and rewrites the file; an
        /// unknown group is logged and throws ArgumentException.
        /// </summary>
        public void RemoveProfileDataGroup(string group)
        {
            CheckProfileGroupString(group);
            if (_profileGroups.ContainsKey(group))
            {
                _profileGroups.Remove(group);
                SaveProfileGroups();
            }
            else
            {
                Log.Error($"RemoveProfileDataGroup: group name {group} not found");
                throw new ArgumentException($"group name {group} not found");
            }
        }

        public void RemoveProfileDataValue(string group, string name)
        {
            bool removed = false;
            CheckProfileGroupString(group);
            CheckProfileNameString(name);

            if (_profileGroups.ContainsKey(group))
            {
                var pGroup = _profileGroups[group];
                if (pGroup.Values.ContainsKey(name))
                {
                    // As with group removal, the file is rewritten at once.
                    pGroup.Values.Remove(name);
                    removed = true;
                    SaveProfileGroups();
                }
            }
            // Reached both when the group is missing and when only the name is missing from an
            // existing group.
            if (!removed)
            {
                Log.Error($"RemoveProfileDataGroup: group name {group} not found");
                throw new ArgumentException($"profile value with name {name} was not found in group {group}");
            }
        }

        /// <summary>
        /// A null or empty group throws ArgumentNullException; more than 50 characters throws
        /// ArgumentException.
        /// </summary>
        private void CheckProfileGroupString(string stringToBeChecked)
        {
            if (string.IsNullOrEmpty(stringToBeChecked))
            {
                throw new ArgumentNullException("stringToBeChecked", "Arguments for profile data can not be null");
            }

            if (stringToBeChecked.Length > MaxGroupNameLength)
            {
                throw new ArgumentException("group name " + stringToBeChecked + " too long, max. " + MaxGroupNameLength + " chars allowed");
            }
        }

        /// <summary>
        /// Same rules as CheckProfileGroupString, applied to value names with MaxValueNameLength.
        /// </summary>
        private void CheckProfileNameString(string stringToBeChecked)
        {
            if (string.IsNullOrEmpty(stringToBeChecked))
            {
                throw new ArgumentNullException("stringToBeChecked", "Arguments for profile data can not be null");
            }

            if (stringToBeChecked.Length > MaxValueNameLength)
            {
                throw new ArgumentException($"profile value name {stringToBeChecked} too long, max. {MaxValueNameLength} chars allowed");
            }
        }
        #region IDisposable Support

        /// <summary>
        /// The disposedValue flag makes further calls do nothing. The HttpClient and its handler
        /// are disposed only when disposing is true, the client before the handler.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (Client != null)
                    {
                        Client.Dispose();
                    }
                    if (ClientHandler != null)
                    {
                        ClientHandler.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Set once by Dispose(bool) and never reset.
        /// </summary>
        private bool disposedValue;

        #endregion
    }
}
