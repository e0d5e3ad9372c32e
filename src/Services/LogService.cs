using ObriRel.DranoLia.Interfaces;
using Resto.Front.Api;

namespace ObriRel.DranoLia.Services;

/// <summary>
/// Writes the plugin's log lines to the front's log.
/// </summary>
public class LogService : IPluginLogger
{
    private readonly ILog _log;

    public LogService(ILog log)
    {
        _log = log;
    }

    public void Info(string message) => _log.Info(message);

    public void Warn(string message) => _log.Warn(message);

    public void Error(string message) => _log.Error(message);
}
