using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Platform service that shares the user's en-route location through Glympse. Start prepares the
    /// service and tells whether it is available; Login signs in with the agent's credentials and
    /// reports success to completed.
    /// </summary>
    public interface IGlympseEnRouteService
    {
        // Gets whether the service is signed in.
        bool IsLoggedIn { get; }
        // Initializes the service; returns false if it cannot be used.
        bool Start();
        // Signs in with the given credentials and calls completed with the result.
        void Login(string userName, string password, Action<bool> completed);
    }
}
