/*
 * Logging contract with info, warning and error levels, one message each.
 */
namespace ObriRel.DranoLia.Interfaces
{
    public interface IPluginLogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }
}
