// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
using FlxConnectClient;
using System;
using System.Collections.Generic;
using System.IO;

namespace FlxDotNetClient
{
    // Keeps the client id in a file of the data folder; registered products and their profile
    // items live as long as this object, and the items survive a product's new registration.
    public class Connect : IConnect
    {
        private const string ClientIdFileName = "clientid.txt";
        private const string UploadsFileName = "uploads.txt";

        private readonly string dataPath;
        private readonly Dictionary<string, Product> products = new Dictionary<string, Product>();
        private readonly Dictionary<string, ProductProfile> profiles = new Dictionary<string, ProductProfile>();

        public Connect(string dataPath)
        {
            this.dataPath = dataPath;
            string clientIdPath = Path.Combine(dataPath, ClientIdFileName);
            if (!File.Exists(clientIdPath))
            {
                File.WriteAllText(clientIdPath, Guid.NewGuid().ToString());
            }
            ClientId = File.ReadAllText(clientIdPath);
        }

        public string ClientId { get; }

        public IProduct GetProduct(string productCode)
        {
            return products.TryGetValue(productCode, out Product product) ? product : null;
        }

        public IProduct RegisterProduct(string productCode, string productVersion, object unused1, object unused2)
        {
            if (!profiles.TryGetValue(productCode, out ProductProfile profile))
            {
                profile = new ProductProfile(Path.Combine(dataPath, UploadsFileName));
                profiles.Add(productCode, profile);
            }
            var product = new Product(productCode, profile);
            products[productCode] = product;
            return product;
        }

        public void UnregisterProduct(IProduct product)
        {
            products.Remove(((Product)product).ProductCode);
        }
    }
}
