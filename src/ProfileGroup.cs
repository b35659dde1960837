namespace JaldeMex.SesuDataCollectorBrick
{
    // A profile data group: the values of the group by their name.
    public class ProfileGroup
    {
        public SerializableDictionary<string, ProfileValue> Values { get; set; } = new SerializableDictionary<string, ProfileValue>();
    }
}
