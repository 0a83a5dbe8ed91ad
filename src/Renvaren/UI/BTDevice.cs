namespace Renvaren.UI
{
    /// <summary>
    /// A Bluetooth device picked by the user; Address is the device's hardware address.
    /// </summary>
    public class BTDevice
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
}
