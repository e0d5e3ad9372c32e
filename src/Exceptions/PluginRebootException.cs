/*
 * Defines a serializable exception that carries an optional message and no extra state.
 */
using System;

namespace ObriRel.DranoLia.Exceptions
{
    [Serializable]
    public class PluginRebootException : Exception
    {
        public PluginRebootException() { }
        public PluginRebootException(string message) : base(message) { }
    }
}
