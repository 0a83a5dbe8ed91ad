/*
 * Keeps one shared SignalR connection to a live-preview hub, so that configuration files pushed by
 * the server are written into a per-channel cache directory and announced through a static event.
 * Connect turns a session string into a "projectId.channel" name, picks the hub URL from the
 * channel's first letter, opens the connection and joins the channel. Disconnect and
 * OnCustomizationChanged tear this down. LoadConfig lets other code read cached files while a
 * channel is joined. The ActiveChannel setter shows or hides a UI button through delegates stored
 * by Initialize, and the reconnect handlers remember the channel and rejoin it once the transport
 * recovers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MobileCrm.Data.Customization;
using Microsoft.AspNetCore.SignalR.Client;

namespace MobileCrm.Data;

/// <summary>
/// Payload raised with ConfigChanged for one pushed configuration file.
/// </summary>
public class HotReloadEventArgs : EventArgs
{
    public HotReloadConfigType ConfigType { get; set; }

    public string EntityName { get; set; }

    public string ConfigPath { get; set; }

    /// <summary>
    /// Compares the paths ignoring letter case, so "Forms\A.txt" matches "forms\a.txt". Two nulls
    /// count as a match, and a single null does not. On platforms whose separator is not a
    /// backslash, ConfigPath holds the converted separators, so callers must pass paths in that
    /// form.
    /// </summary>
    public bool AffectsConfig(string path)
    {
        if (ConfigPath == path) return true;
        if (path == null || ConfigPath == null) return false;
        if (path.Equals(ConfigPath, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

public class HotReloadClient
{
    /// <summary>
    /// Keyed by the environment name that GetServiceEnvironmentFromChannel returns; StartConnection
    /// throws for any name missing here.
    /// </summary>
    private static readonly Dictionary<string, string> LivePreviewHubUrls = new Dictionary<string, string>
    {
        ["LocalDev"] = "http://localhost:5074/api/v1/hub/livepreview",
        ["Dev"] = "https://svc-dev.liveservice.example/api/v1/hub/livepreview",
        ["Beta"] = "https://svc.liveservice.example/api/beta/hub/livepreview",
        ["Prod"] = "https://svc.liveservice.example/api/v1/hub/livepreview",
    };
    public const string HomeItemsListConfig = "HomeForm.txt";

    /// <summary>
    /// The one live client, or null after Disconnect; every static member reads state through it.
    /// </summary>
    private static HotReloadClient _instance;

    private HubConnection _connection;
    private string _activeChannel;
    private IDisposable _livePreviewButton;
    /// <summary>
    /// Set by Initialize and static, so it outlives each replaced instance; if it is null, no
    /// button is ever shown.
    /// </summary>
    private static Func<IDisposable> _buttonFactory;
    /// <summary>
    /// Runs button work on the UI thread; if it is null, ActiveChannel changes never touch the
    /// button.
    /// </summary>
    private static Action<Action> _uiInvoker;
    /// <summary>
    /// Equals root/channel while joined; null after a discarding leave, which makes LoadConfig and
    /// RaiseOnReloadConfig do nothing.
    /// </summary>
    private string _configCachePath;
    /// <summary>
    /// Subfolder under the cache path, taken from config.AssemblyName; all pushed and requested
    /// paths resolve beneath it.
    /// </summary>
    private string _configRootDir;

    /// <summary>
    /// Raised after the file is on disk; it is invoked directly on the connection's callback
    /// thread, not through the UI invoker.
    /// </summary>
    public static event EventHandler<HotReloadEventArgs> ConfigChanged;

    public static string CacheDirPath => _instance?._configCachePath;

    /// <summary>
    /// True only while a channel is joined; an open hub connection during a reconnect reports
    /// false.
    /// </summary>
    public static bool IsConnected => _instance?.ActiveChannel != null;

#pragma warning disable CA1822
    /// <summary>
    /// The setter acts only on a real change and queues the button update on the UI invoker. The
    /// queued lambda reads _activeChannel when it runs, not the value assigned, so rapid changes
    /// act on the latest value: null or empty disposes the button, and anything else creates one
    /// from the factory.
    /// </summary>
    private string ActiveChannel
    {
        get => _activeChannel;
        set
        {
            if (_activeChannel != value)
            {
                _activeChannel = value;
                _uiInvoker?.Invoke(() =>
                {
                    if (string.IsNullOrEmpty(_activeChannel))
                    {
                        _livePreviewButton?.Dispose();
                        _livePreviewButton = null;
                    }
                    else
                    {
                        // ReSharper disable once AssignNullToNotNullAttribute
                        _livePreviewButton = _buttonFactory?.Invoke();
                    }
                });
            }
        }
    }

    /// <summary>
    /// Must run before Connect for the button to appear. Returns the channel part of the newest
    /// cached session for this project, or null, and prunes the other cached sessions as a side
    /// effect.
    /// </summary>
    public static string Initialize(Configuration config, Func<IDisposable> buttonFactory, Action<Action> uiInvoker)
    {
        _buttonFactory = buttonFactory;
        _uiInvoker = uiInvoker;
        return GetLastActiveSession(config);
    }

    private HotReloadClient()
    {
    }

    /// <summary>
    /// Parses first, so a malformed session throws before any existing connection is touched.
    /// Rejoining the current channel returns at once. Any other channel, including while
    /// ActiveChannel is null during a reconnect, stops the old connection and discards its cache
    /// first. Example: session "ABC.P12345" with project "ABC" gives channel "ABC.P12345" on the
    /// "Prod" hub.
    /// </summary>
    public static async Task Connect(string session, Configuration config)
    {
        string projectId = Service.GetProjectId(config, out _);
        string channel = TryParseChannel(session, projectId, out string serviceEnvironment);

        if (_instance == null)
        {
            _instance = new HotReloadClient();
        }
        else if (_instance.ActiveChannel == channel)
        {
            return;
        }
        else
        {
            await _instance.StopConnection(true);
        }

        await _instance.StartConnection(serviceEnvironment);
        await _instance.JoinChannel(channel, config);
    }

    /// <summary>
    /// Null gives an empty string. A single-inner AggregateException is unwrapped, and the hub's
    /// "does not exist" error becomes the localized wrong-session text.
    /// </summary>
    public static string GetExceptionMessage(Exception exception)
    {
        if (exception == null)
            return string.Empty;

        if (exception is AggregateException aggregateException && aggregateException.InnerExceptions.Count == 1)
            exception = aggregateException.InnerExceptions[0];

        if (exception is Microsoft.AspNetCore.SignalR.HubException && exception.Message.EndsWith("does not exist. Create it first."))
        {
            return Localization.Get("LivePreviewForm.WrongSessionId");
        }

        return exception.Message;
    }

    /// <summary>
    /// Accepts a deep link (the text after "://open?hotreload=" is used), "project.channel" or a
    /// bare channel. Example: "P1A2B3" with project "X" returns "X.P1A2B3". A two-part value naming
    /// another project throws the wrong-project error. Every other unusable form throws the format
    /// error.
    /// </summary>
    private static string TryParseChannel(string session, string projectId, out string serviceEnvironment)
    {
        if (TryParseHotReloadUrl(session, out string hotReloadUrl))
        {
            session = hotReloadUrl;
        }

        if (!string.IsNullOrEmpty(session))
        {
            var parts = session.Split('.');
            if (parts.Length == 2)
            {
                if (parts[0] != projectId)
                    throw new InvalidOperationException(Localization.Get("Err.LivePreviewWrongProject"));

                if (GetServiceEnvironmentFromChannel(parts[1], out serviceEnvironment))
                    return session;
            }

            if (parts.Length == 1)
            {
                if (GetServiceEnvironmentFromChannel(session, out serviceEnvironment))
                    return projectId + "." + session;
            }
        }

        throw new InvalidOperationException(Localization.Get("Err.UnexpectedLivePreviewSessionFormat"));
    }

    /// <summary>
    /// Only the length (6) and the case-sensitive first letter are checked, so "p1A2B3" is rejected
    /// and the other five characters may be anything.
    /// </summary>
    private static bool GetServiceEnvironmentFromChannel(string channel, out string serviceEnvironment)
    {
        if (channel?.Length == 6)
        {
            switch (channel[0])
            {
                case 'P' : serviceEnvironment = "Prod"; return true;
                case 'B' : serviceEnvironment = "Beta"; return true;
                case 'D' : serviceEnvironment = "Dev"; return true;
                case 'L' : serviceEnvironment = "LocalDev"; return true;
            }
        }
        serviceEnvironment = null;
        return false;
    }

    /// <summary>
    /// idx &gt; 0 requires a scheme before the marker. The marker is matched ignoring case, and the
    /// remainder is taken verbatim, including any further query text.
    /// </summary>
    private static bool TryParseHotReloadUrl(string url, out string channelId)
    {
        channelId = null;
        int idx = url.IndexOf("://open?hotreload=", StringComparison.OrdinalIgnoreCase);
        if (idx > 0)
        {
            channelId = url.Substring(idx + "://open?hotreload=".Length);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false when there is nothing to disconnect. Clearing _instance makes the next Connect
    /// build a fresh client.
    /// </summary>
    public static async Task<bool> Disconnect(bool discardConfigs)
    {
        bool res = false;

        if (_instance != null)
        {
            await _instance.StopConnection(discardConfigs);
            res = true;
            _instance = null;
        }

        return res;
    }

    /// <summary>
    /// Returns false while no channel is joined, including during a reconnect, so callers fall back
    /// to their normal configuration source.
    /// </summary>
    public static bool LoadConfig(string path, out TextReader reader)
    {
        if (string.IsNullOrEmpty(_instance?.ActiveChannel))
        {
            reader = null;
            return false;
        }

        return _instance._LoadConfig(path, out reader);
    }

    /// <summary>
    /// GetPathInside rejects paths that escape the cache root, such as "..\x.txt". The caller owns
    /// the returned reader and must dispose it.
    /// </summary>
    private bool _LoadConfig(string path, out TextReader reader)
    {
        reader = null;
        if (string.IsNullOrEmpty(_configCachePath))
            return false;

        if (Path.DirectorySeparatorChar != '\\')
            path = path.Replace('\\', Path.DirectorySeparatorChar);

        string filePath = GetPathInside(Path.Combine(_configCachePath, _configRootDir), path);

        if (filePath != null && File.Exists(filePath))
        {
            reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read), Encoding.UTF8);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns a localization key, or null when not connected. If the session belongs to the
    /// current project, only the cached files are deleted and the connection stays. Otherwise the
    /// connection is stopped with its cache discarded, while _instance is kept.
    /// </summary>
    public static async Task<string> OnCustomizationChanged(Configuration config)
    {
        var instance = _instance;
        if (instance?._connection != null && instance.ActiveChannel != null)
        {
            string projectId = Service.GetProjectId(config, out _);
            if (instance.ActiveChannel.StartsWith(projectId + ".", StringComparison.OrdinalIgnoreCase))
            {
                instance.ClearCache();
                return "Msg.HotReloadConfigCleared";
            }

            await instance.StopConnection(true);
            return "Msg.HotReloadDisconnected";
        }
        return null;
    }

    /// <summary>
    /// Does nothing if a connection already exists. The handler and events are wired before
    /// StartAsync so no early message is missed. Automatic reconnect waits 0, 2, 5, 10 and 30
    /// seconds between attempts.
    /// </summary>
    private async Task StartConnection(string serviceEnvironment)
    {
        if (_connection == null)
        {
            if (!LivePreviewHubUrls.TryGetValue(serviceEnvironment, out var livePreviewHubUrl))
                throw new InvalidOperationException($"Unsupported service environment '{serviceEnvironment}'.");

            _connection = new HubConnectionBuilder()
                .WithUrl(livePreviewHubUrl)
                .WithKeepAliveInterval(TimeSpan.FromSeconds(30))
                .WithAutomaticReconnect(new TimeSpan[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30) })
                .Build();

            _connection.On<HotReloadConfigType, string, string, string>("ReloadConfig", RaiseOnReloadConfig);

            _connection.Reconnecting += OnReconnecting;
            _connection.Reconnected += OnReconnected;

            await _connection.StartAsync();
        }
    }

    /// <summary>
    /// Leave errors are only logged so that disposal still happens. LeaveChannel uses _connection,
    /// so it must run before the field is nulled. Handlers are detached before disposing.
    /// </summary>
    private async Task StopConnection(bool discardConfigs)
    {
        if (_connection != null)
        {
            try
            {
                await LeaveChannel(discardConfigs);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            var connection = _connection;
            _connection = null;
            connection.Reconnecting -= OnReconnecting;
            connection.Reconnected -= OnReconnected;
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Clearing ActiveChannel hides the button and makes LoadConfig and pushes inactive during the
    /// outage.
    /// </summary>
    private Task OnReconnecting(Exception error)
    {
        _channelToReconnect = ActiveChannel;
        ActiveChannel = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rejoins with the global Configuration.Instance, because the original config is not kept. A
    /// failure is logged and leaves ActiveChannel null.
    /// </summary>
    private async Task OnReconnected(string arg)
    {
        try
        {
            await JoinChannel(_channelToReconnect, Configuration.Instance);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }
    }

    /// <summary>
    /// Channel saved by OnReconnecting for OnReconnected to rejoin.
    /// </summary>
    private string _channelToReconnect;

    /// <summary>
    /// A different joined channel is left first, with its cache discarded. Local state is set only
    /// after the server accepts the join, so a failed join leaves ActiveChannel unset.
    /// </summary>
    private async Task JoinChannel(string channel, Configuration config)
    {
        if (channel != _activeChannel && !string.IsNullOrEmpty(_activeChannel))
        {
            try
            {
                await LeaveChannel(true);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        if (!string.IsNullOrEmpty(channel))
        {
            var auth = config.Settings;
            await _connection.InvokeAsync("JoinChannel", channel, auth.SystemUserId, auth.DeviceIdentifier, auth.DeviceFriendlyName);

            lock (_instance)
            {
                _configRootDir = config.AssemblyName;
                var root = GetHotReloadConfigRoot(config);
                if (!Directory.Exists(root))
                    Directory.CreateDirectory(root);

                _configCachePath = Path.Combine(root, channel);
                if (!Directory.Exists(_configCachePath))
                    Directory.CreateDirectory(_configCachePath);

                ActiveChannel = channel;
            }
        }
    }

    /// <summary>
    /// Deletes the cached files but keeps the path and channel; the next push recreates the
    /// directories.
    /// </summary>
    private void ClearCache()
    {
        lock (_instance)
        {
            string cachePath = _configCachePath;
            if (!string.IsNullOrEmpty(cachePath) && Directory.Exists(cachePath))
                Directory.Delete(cachePath, true);
        }
    }

    /// <summary>
    /// ActiveChannel is cleared before the server call, so pushes stop and the button hides even if
    /// the call fails. The finally block still discards the cache in that case.
    /// </summary>
    private async Task LeaveChannel(bool discardConfigs)
    {
        string curChannel = ActiveChannel;
        if (!string.IsNullOrEmpty(curChannel))
        {
            try
            {
                ActiveChannel = null;
                await _connection.InvokeAsync("LeaveChannel", curChannel);
            }
            finally
            {
                if (discardConfigs)
                {
                    lock (_instance)
                    {
                        string cachePath = _configCachePath;
                        _configCachePath = null;
                        if (!string.IsNullOrEmpty(cachePath) && Directory.Exists(cachePath))
                            Directory.Delete(cachePath, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// GetFullPath resolves ".." segments. The added trailing separator stops a sibling such as
    /// "/root2/x" from matching base "/root". The comparison ignores case, and a path outside the
    /// base gives null.
    /// </summary>
    private static string GetPathInside(string baseDir, string relativePath)
    {
        string basePath = Path.GetFullPath(baseDir);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            basePath += Path.DirectorySeparatorChar;

        string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
        return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
    }

    /// <summary>
    /// Holds one subfolder per channel, named "projectId.channel".
    /// </summary>
    private static string GetHotReloadConfigRoot(Configuration config)
    {
        return config.GetStoragePath("$hrcache");
    }

    /// <summary>
    /// Keeps only the most recently written session folder of the current project and deletes every
    /// other folder, including those of other projects; single delete failures are ignored.
    /// Example: folder "ABC.P12345" returns "P12345". Any other error is logged and gives null.
    /// </summary>
    private static string GetLastActiveSession(Configuration config)
    {
        try
        {
            var root = GetHotReloadConfigRoot(config);
            if (Directory.Exists(root))
            {
                string lastSessionPath = null;

                string projectId = Service.GetProjectId(config, out var _);

                var sessionsDirs = Directory.GetDirectories(root);

                List<string> directoriesToDelete = new List<string>();
                foreach (var sessionDir in sessionsDirs)
                {
                    if (Path.GetFileName(sessionDir).StartsWith(projectId + ".", StringComparison.OrdinalIgnoreCase))
                    {
                        if (lastSessionPath != null)
                        {
                            if (Directory.GetLastWriteTime(sessionDir) > Directory.GetLastWriteTime(lastSessionPath))
                            {
                                directoriesToDelete.Add(lastSessionPath);
                                lastSessionPath = sessionDir;
                            }
                            else
                            {
                                directoriesToDelete.Add(sessionDir);
                            }
                        }
                        else
                        {
                            lastSessionPath = sessionDir;
                        }
                    }
                    else
                    {
                        directoriesToDelete.Add(sessionDir);
                    }
                }

                foreach (var dir in directoriesToDelete)
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch { }
                }

                if (lastSessionPath != null)
                    return Path.GetFileName(lastSessionPath).Substring(projectId.Length + 1);
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }

        return null;
    }

    /// <summary>
    /// Deletes the cache for all projects; the connection is not touched.
    /// </summary>
    public static void ClearSessions(Configuration config)
    {
        string hrRoot = GetHotReloadConfigRoot(config);
        if (Directory.Exists(hrRoot))
            Directory.Delete(hrRoot, true);
    }

    /// <summary>
    /// Pushes are dropped while no channel is joined or the cache path is cleared, and paths
    /// outside the root are dropped silently. The file is overwritten as UTF-8 under the lock, and
    /// the event is raised after the lock is released. Exceptions are logged rather than returned
    /// to the connection.
    /// </summary>
    private void RaiseOnReloadConfig(HotReloadConfigType type, string entityName, string configPath, string content)
    {
        try
        {
            if (string.IsNullOrEmpty(_instance?.ActiveChannel))
                return;

            HotReloadEventArgs args;
            lock (_instance)
            {             
                // Calls pending while disconnecting may still arrive after the cache path was cleared.
                if (string.IsNullOrEmpty(_configCachePath))
                    return;

                if (Path.DirectorySeparatorChar != '\\')
                    configPath = configPath.Replace('\\', Path.DirectorySeparatorChar);

                string filePath = GetPathInside(Path.Combine(_configCachePath, _configRootDir), configPath);
                if (filePath == null)
                    return;

                string dir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                using StreamWriter writer = File.CreateText(filePath);
                writer.Write(content);
            }

            // ConfigPath carries the separator-converted path used for the file.
            args = new HotReloadEventArgs
            {
                ConfigType = type,
                ConfigPath = configPath,
                EntityName = entityName
            };

            ConfigChanged?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }
    }
}
