using System;
using System.Threading.Tasks;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data
{
    /// <summary>
    /// Stand-in for the device registration with the server's device management (which can lock or wipe a device):
    /// that server and its records are not part of these sources, so the device reports its state to no one and
    /// receives no command.
    /// </summary>
    public static class DeviceConfiguration
    {
        /// <summary>
        /// Returns the device state the server commands: 0 none, 1 lock, 2 wipe. With no device management the state
        /// stays as it is.
        /// </summary>
        public static int Update(ICrmService service, LoginInfo login, Configuration config, int deviceState, bool force, bool lockDevice, Action<string, object[]> log)
        {
            return deviceState;
        }

        public static Task Logout(LoginInfo login)
        {
            return Task.FromResult(0);
        }
    }
}
