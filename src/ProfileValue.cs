namespace JaldeMex.SesuDataCollectorBrick
{
    // A profile data value and whether it was uploaded since it was last changed.
    public class ProfileValue
    {
        public string Value { get; set; }

        public bool IsAlreadyUploaded { get; set; }
    }
}
