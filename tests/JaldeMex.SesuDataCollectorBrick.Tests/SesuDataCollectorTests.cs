/*
 * xUnit makes a new instance for each test, so each test gets its own random folder under the temp
 * path, which Dispose deletes recursively. The tests cover client-id persistence, the
 * virtual-machine flag, and profile values: setting, limits, removal, loading by version, and
 * uploading. They also read the server URL from the registry.
 */
using FlxDotNetClient;
using JaldeMex.SesuBrick.DAD;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace JaldeMex.SesuDataCollectorBrick.Tests
{
    // The tests of one class run one after another, so the registry test never runs beside the
    // upload test.
    public class SesuDataCollectorTests : IDisposable
    {
        private const string ProductCode = "{A0003F42-F593-4D37-BEF4-80ADC9FB9DEC}";
        private const string RegistryKeyName = "Software\\JaldeMex\\Software Update";

        /// <summary>
        /// The folder is not created here; the first test checks that the collector creates it.
        /// </summary>
        private readonly DirectoryInfo storage = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

        /// <summary>
        /// The default version "1.2" matches the file name that WriteProfileFile writes.
        /// </summary>
        private SesuDataCollector NewCollector(string version = "1.2")
        {
            return new SesuDataCollector(storage, new Guid(ProductCode), version);
        }

        public void Dispose()
        {
            // Some tests may leave no folder, and Directory.Delete throws when the path is
            // missing.
            if (Directory.Exists(storage.FullName))
            {
                Directory.Delete(storage.FullName, true);
            }
        }

        [Fact]
        public void Constructor_CreatesFolderKeepsClientIdAndRejectsEmptyVersion()
        {
            string clientId = NewCollector().ClientId;

            Assert.True(Directory.Exists(storage.FullName));
            // A second collector over the same folder must read back the same client id.
            Assert.Equal(clientId, NewCollector().ClientId);
            Assert.Throws<ArgumentException>(() => NewCollector(""));
        }

        [Fact]
        public void IsVirtualMachine_IsTrueExactlyWhenLicenseManagerReportsVirtual()
        {
            using (ILicensing licensing = LicensingFactory.GetLicensing(IdentityClient.IdentityData))
            {
                // Compares with the license manager's own answer instead of a fixed value, so the
                // test holds on both virtual and physical hosts.
                Assert.Equal(licensing.LicenseManager.VirtualMachineType == MachineTypeEnum.Virtual, NewCollector().IsVirtualMachine);
            }
        }

        [Fact]
        public void CreateProfileData_SetsAndReplacesValue()
        {
            var profile = NewCollector().Profile;

            profile.CreateProfileData("Usage", "Starts", "3");
            Assert.Equal("3", profile.GetProfileDataValue("Usage", "Starts"));
            profile.CreateProfileData("Usage", "Starts", "4");
            Assert.Equal("4", profile.GetProfileDataValue("Usage", "Starts"));
        }

        [Fact]
        public void Remove_RemovesOnlyWhatItNames()
        {
            WriteProfileFile();
            var profile = NewCollector().Profile;
            profile.RemoveProfileDataValue("Usage", "Starts");
            // A fresh collector reads the folder again, so this checks that the removal was saved
            // and not only held in memory.
            Assert.Null(NewCollector().Profile.GetProfileDataValue("Usage", "Starts"));

            profile.CreateProfileData("Usage", "Starts", "3");
            profile.CreateProfileData("Usage", "Mode", "Full");
            profile.CreateProfileData("System", "Os", "Linux");

            // Removing one value must leave its sibling in the same group, and removing a group
            // must leave other groups.
            profile.RemoveProfileDataValue("Usage", "Starts");
            Assert.Null(profile.GetProfileDataValue("Usage", "Starts"));
            Assert.Equal("Full", profile.GetProfileDataValue("Usage", "Mode"));

            profile.RemoveProfileDataGroup("Usage");
            Assert.Null(profile.GetProfileDataValue("Usage", "Mode"));
            Assert.Equal("Linux", profile.GetProfileDataValue("System", "Os"));
        }

        [Fact]
        public void UploadProfileData_SendsNewValuesOrAllValues()
        {
            var profile = NewCollector().Profile;
            string uploadsPath = Path.Combine(storage.FullName, "uploads.txt");
            string prefix = $"{SesuDataCollectorProfile.GetServerUrl()}\t{ProductCode}\t";
            // Each uploaded line is the server URL, product code, group, name and value, separated
            // by tabs.
            string[] sent = { prefix + "Usage\tStarts\t3", prefix + "Usage\tMode\tFull", prefix + "System\tOs\tLinux" };

            profile.CreateProfileData("Usage", "Starts", "3");
            profile.CreateProfileData("Usage", "Mode", "Full");
            profile.UploadProfileData();
            // Uploads append to the file, so each later check compares the whole growing file.
            Assert.Equal(sent.Take(2), File.ReadAllLines(uploadsPath));

            profile.CreateProfileData("System", "Os", "Linux");
            // Only Os is added, because the two earlier values are already marked as sent.
            profile.UploadProfileData();
            Assert.Equal(sent, File.ReadAllLines(uploadsPath));

            // Passing true resends all three values, so the file now holds six lines.
            profile.UploadProfileData(true);
            Assert.Equal(sent.Concat(sent), File.ReadAllLines(uploadsPath));
        }

        // Writes the file of version 1.2 holding Usage/Starts = 3.
        private void WriteProfileFile()
        {
            var group = new ProfileGroup();
            // The value is marked as already uploaded, as it would be after an upload.
            group.Values.Add("Starts", new ProfileValue() { Value = "3", IsAlreadyUploaded = true });
            var groups = new SerializableDictionary<string, ProfileGroup>() { { "Usage", group } };
            storage.Create();
            // The version is part of the file name, which is why a collector for "1.3" loads
            // nothing.
            using (FileStream fs = File.Create(Path.Combine(storage.FullName, $"DAD_{ProductCode}_1.2.xml")))
            {
                new XmlSerializer(typeof(SerializableDictionary<string, ProfileGroup>)).Serialize(fs, groups);
            }
        }

        [Fact]
        public void Constructor_LoadsFileOfItsProductVersion()
        {
            WriteProfileFile();

            Assert.Equal("3", NewCollector().Profile.GetProfileDataValue("Usage", "Starts"));
            Assert.Null(NewCollector("1.3").Profile.GetProfileDataValue("Usage", "Starts"));
        }

        [Fact]
        public void GetServerUrl_ReadsServerUrlFromRegistry()
        {
            // With no key present, the production URL is expected.
            Assert.Equal(SesuDataCollectorProfile.ProductionFncUrl, SesuDataCollectorProfile.GetServerUrl());
            // The 32-bit view of LocalMachine is used; writing there normally needs administrator
            // rights.
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                try
                {
                    using (RegistryKey appKey = localKey.CreateSubKey(RegistryKeyName))
                    {
                        appKey.SetValue("ServerUrl", "https://localhost:8443");
                    }
                    Assert.Equal("https://localhost:8443", SesuDataCollectorProfile.GetServerUrl());
                }
                finally
                {
                    // The key is deleted even when the assertion fails, and a missing key is not
                    // an error, so later runs start from the production URL again.
                    localKey.DeleteSubKey(RegistryKeyName, false);
                }
            }
        }

        [Fact]
        public void CreateProfileData_MarksEmptyAndCutsLongValues()
        {
            var profile = NewCollector().Profile;

            profile.CreateProfileData("Usage", "Empty", "");
            profile.CreateProfileData("Usage", "Long", new string('x', 2001));

            // An empty value is stored as "#empty", and a 2001-character value is cut to 2000.
            Assert.Equal("#empty", profile.GetProfileDataValue("Usage", "Empty"));
            Assert.Equal(new string('x', 2000), profile.GetProfileDataValue("Usage", "Long"));
        }

        [Fact]
        public void CreateProfileData_RejectsMissingOrLongGroupAndName()
        {
            var profile = NewCollector().Profile;
            string tooLong = new string('x', 51);

            // Assert.Throws matches the exact exception type, so null or empty names must raise
            // ArgumentNullException, while 51-character ones must raise plain ArgumentException.
            Assert.Throws<ArgumentNullException>(() => profile.CreateProfileData(null, "Starts", "3"));
            Assert.Throws<ArgumentNullException>(() => profile.CreateProfileData("Usage", "", "3"));
            Assert.Throws<ArgumentException>(() => profile.CreateProfileData(tooLong, "Starts", "3"));
            Assert.Throws<ArgumentException>(() => profile.CreateProfileData("Usage", tooLong, "3"));
        }

        [Fact]
        public void CreateProfileDataUnsafe_RejectsEmptyAndKeepsLongValues()
        {
            var profile = NewCollector().Profile;
            string longValue = new string('x', 2001);

            // The unsafe variant rejects an empty value instead of marking it, and keeps all 2001
            // characters.
            Assert.Throws<ArgumentException>(() => profile.CreateProfileDataUnsafe("Usage", "Empty", ""));
            profile.CreateProfileDataUnsafe("Usage", "Long", longValue);
            Assert.Equal(longValue, profile.GetProfileDataValue("Usage", "Long"));
        }

        [Fact]
        public void Remove_ThrowsForUnknownGroupOrValue()
        {
            var profile = NewCollector().Profile;
            profile.CreateProfileData("Usage", "Starts", "3");

            // An unknown group, or an unknown name in an existing group, raises ArgumentException
            // instead of being ignored.
            Assert.Throws<ArgumentException>(() => profile.RemoveProfileDataGroup("System"));
            Assert.Throws<ArgumentException>(() => profile.RemoveProfileDataValue("Usage", "Mode"));
        }
    }
}
