// Stands in for the StreamDeck-Tools library (BarRaider.SdTools): the base of a key action and the
// attribute that names its action id in manifest.json.
using BarRaider.SdTools.Wrappers;

namespace BarRaider.SdTools
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginActionIdAttribute : Attribute
    {
        public PluginActionIdAttribute(string actionId) => ActionId = actionId;

        public string ActionId { get; }
    }

    /// <summary>
    /// One instance per key (context). SDWrapper creates it on willAppear with (SDConnection,
    /// InitialPayload), and disposes it on willDisappear.
    /// </summary>
    public abstract class KeypadBase : IDisposable
    {
        protected KeypadBase(ISDConnection connection, InitialPayload payload)
        {
            Connection = connection;
        }

        protected ISDConnection Connection { get; }

        public abstract void KeyPressed(KeyPayload payload);

        public abstract void KeyReleased(KeyPayload payload);

        /// <summary>
        /// Called once a second while the key is shown.
        /// </summary>
        public abstract void OnTick();

        public abstract void ReceivedSettings(ReceivedSettingsPayload payload);

        public abstract void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload);

        public abstract void Dispose();

        /// <summary>
        /// Called when willAppear comes for a context that already has an instance.
        /// </summary>
        public virtual void SecondActivation() { }
    }
}
