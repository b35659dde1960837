// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FlxConnectClient
{
    // The notification server is not rebuilt: an upload appends one tab-separated line per item
    // sent to the uploads file.
    public class ProductProfile
    {
        private readonly string uploadsPath;
        private readonly Dictionary<(string Group, string Name), (string Value, bool Sent)> items =
            new Dictionary<(string Group, string Name), (string Value, bool Sent)>();

        public ProductProfile(string uploadsPath)
        {
            this.uploadsPath = uploadsPath;
        }

        // The product of the latest registration, whose server the items are sent to.
        internal Product Product { get; set; }

        public bool DemographicsAllowed { get; set; }

        public void SetItem(string group, string name, string value)
        {
            if (!items.TryGetValue((group, name), out var item) || item.Value != value)
            {
                items[(group, name)] = (value, false);
            }
        }

        public void Upload(bool uploadAll)
        {
            var lines = new List<string>();
            foreach (var key in items.Keys.ToList())
            {
                var item = items[key];
                if (uploadAll || !item.Sent)
                {
                    lines.Add(string.Join("\t", Product.NotificationServer, Product.ProductCode, key.Group, key.Name, item.Value));
                    items[key] = (item.Value, true);
                }
            }
            File.AppendAllLines(uploadsPath, lines);
        }
    }
}
