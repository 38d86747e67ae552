// Stands in for the StreamDeck-Tools library (BarRaider.SdTools): one action instance's side of the
// connection to the Stream Deck application.
using BarRaider.SdTools.Events;
using Newtonsoft.Json.Linq;

namespace BarRaider.SdTools
{
    public interface ISDConnection
    {
        string ContextId { get; }

        event EventHandler<SDEventReceivedEventArgs<PropertyInspectorDidAppear>> OnPropertyInspectorDidAppear;
        event EventHandler<SDEventReceivedEventArgs<PropertyInspectorDidDisappear>> OnPropertyInspectorDidDisappear;
        event EventHandler<SDEventReceivedEventArgs<SendToPlugin>> OnSendToPlugin;

        Task ShowAlert();
        Task ShowOk();
        Task SetSettingsAsync(JObject settings);
        Task SendToPropertyInspectorAsync(JObject settings);
    }

    public class SDConnection : ISDConnection
    {
        private readonly StreamDeckSocket socket;
        private readonly string action;

        internal SDConnection(StreamDeckSocket socket, string action, string context)
        {
            this.socket = socket;
            this.action = action;
            ContextId = context;
        }

        public string ContextId { get; }

        public event EventHandler<SDEventReceivedEventArgs<PropertyInspectorDidAppear>> OnPropertyInspectorDidAppear;
        public event EventHandler<SDEventReceivedEventArgs<PropertyInspectorDidDisappear>> OnPropertyInspectorDidDisappear;
        public event EventHandler<SDEventReceivedEventArgs<SendToPlugin>> OnSendToPlugin;

        public Task ShowAlert() => Send("showAlert");

        public Task ShowOk() => Send("showOk");

        public Task SetSettingsAsync(JObject settings) => Send("setSettings", settings);

        public Task SendToPropertyInspectorAsync(JObject settings) => Send("sendToPropertyInspector", settings, action);

        private Task Send(string evt, JObject payload = null, string action = null)
        {
            var message = new JObject { ["event"] = evt };
            if (action != null) message["action"] = action;
            message["context"] = ContextId;
            if (payload != null) message["payload"] = payload;
            return socket.SendAsync(message);
        }

        /// <summary>
        /// Raises the event that a propertyInspectorDidAppear, propertyInspectorDidDisappear or
        /// sendToPlugin message stands for.
        /// </summary>
        internal void Raise(string evt, JObject message)
        {
            // This stub raises only these three events and drops any other message, while the
            // library's SDConnection also raises events such as titleParametersDidChange,
            // deviceDidConnect and applicationDidLaunch.
            switch (evt)
            {
                case "propertyInspectorDidAppear":
                    OnPropertyInspectorDidAppear?.Invoke(this, new SDEventReceivedEventArgs<PropertyInspectorDidAppear>(message.ToObject<PropertyInspectorDidAppear>()));
                    break;
                case "propertyInspectorDidDisappear":
                    OnPropertyInspectorDidDisappear?.Invoke(this, new SDEventReceivedEventArgs<PropertyInspectorDidDisappear>(message.ToObject<PropertyInspectorDidDisappear>()));
                    break;
                case "sendToPlugin":
                    OnSendToPlugin?.Invoke(this, new SDEventReceivedEventArgs<SendToPlugin>(message.ToObject<SendToPlugin>()));
                    break;
            }
        }
    }
}
