/*
 * Base of a hub driver: what it reports through its events, and what it knows of the hub.
 */
namespace SOLNOTEC.BaseClass
{
    using System;

    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidToken;
        public Action onInvalidIP;
        /// <summary>
        /// onBegin and onEnd bracket the onAdd calls for a group of new devices.
        /// </summary>
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public bool isLinked { get; protected set; }
        public bool isOnline { get; protected set; }
        public string Address { get; protected set; } = string.Empty;
        public string SerialNumber { get; protected set; } = string.Empty;
        public string FirmwareVersion { get; protected set; } = string.Empty;
        public string Model { get; protected set; } = string.Empty;

        public virtual void Dispose()
        {
            onConsole?.Invoke("Disposed " + Model);
        }
    }
}
