// Stands in for the StreamDeck-Tools library (BarRaider.SdTools): the events and payloads the
// Stream Deck application sends, as the actions receive them.
using BarRaider.SdTools.Payloads;
using Newtonsoft.Json.Linq;

namespace BarRaider.SdTools
{
    /// <summary>
    /// What a willAppear event tells a new action instance; DeviceInfo comes from the -info argument.
    /// </summary>
    public class InitialPayload
    {
        public InitialPayload(JObject payload, StreamDeckInfo deviceInfo)
        {
            Settings = payload["settings"] as JObject ?? new JObject();
            Coordinates = payload["coordinates"]?.ToObject<KeyCoordinates>() ?? new KeyCoordinates();
            IsInMultiAction = (bool?)payload["isInMultiAction"] ?? false;
            DeviceInfo = deviceInfo;
        }

        public JObject Settings { get; }
        public KeyCoordinates Coordinates { get; }
        public bool IsInMultiAction { get; }
        public StreamDeckInfo DeviceInfo { get; }
    }
}

namespace BarRaider.SdTools.Payloads
{
    public class KeyCoordinates
    {
        public int Row { get; set; }
        public int Column { get; set; }
    }

    public class StreamDeckInfo
    {
        public PluginInfo Plugin { get; set; } = new PluginInfo();
    }

    public class PluginInfo
    {
        public string Version { get; set; }
    }
}

namespace BarRaider.SdTools.Wrappers
{
    /// <summary>
    /// The settings that a key event's payload carries.
    /// </summary>
    public abstract class SettingsPayload(JObject payload)
    {
        public JObject Settings { get; } = payload["settings"] as JObject ?? new JObject();
    }

    public class KeyPayload(JObject payload) : SettingsPayload(payload);

    public class ReceivedSettingsPayload(JObject payload) : SettingsPayload(payload);

    public class ReceivedGlobalSettingsPayload(JObject payload) : SettingsPayload(payload);
}

namespace BarRaider.SdTools.Events
{
    public class SDEventReceivedEventArgs<T> : EventArgs
    {
        public SDEventReceivedEventArgs(T evt) => Event = evt;

        public T Event { get; }
    }

    public class PropertyInspectorDidAppear
    {
        public string Context { get; set; }
    }

    public class PropertyInspectorDidDisappear
    {
        public string Context { get; set; }
    }

    public class SendToPlugin
    {
        public string Context { get; set; }
        public JObject Payload { get; set; }
    }
}
