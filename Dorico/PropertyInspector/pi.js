// Script of both property inspector pages. The Stream Deck application calls
// connectElgatoStreamDeckSocket; the page then fills each control (data-key, data-list, data-html,
// data-show) from the plugin's sendToPropertyInspector payload, sends setSettings with its whole
// settings on a change, and sends {name: value} to the plugin for a button (data-send).
let socket;
let context;
let settings = {};
const lists = [...document.querySelectorAll('[data-list]')].map(e => e.dataset.list);

function send(message) {
    socket.send(JSON.stringify(message));
}

function sendToPlugin(payload) {
    send({ event: 'sendToPlugin', context: context, payload: payload });
}

function connectElgatoStreamDeckSocket(inPort, inUUID, inRegisterEvent, inInfo, inActionInfo) {
    context = inUUID;
    socket = new WebSocket('ws://127.0.0.1:' + inPort);
    socket.onopen = () => {
        send({ event: inRegisterEvent, uuid: inUUID });
        sendToPlugin({ property_inspector: 'propertyInspectorPresent' });
    };
    socket.onmessage = e => {
        const message = JSON.parse(e.data);
        if (message.event === 'sendToPropertyInspector') fill(message.payload);
    };
}

function fill(payload) {
    settings = payload;
    document.querySelectorAll('[data-list]').forEach(select => {
        select.replaceChildren(...(payload[select.dataset.list] || []).map(item => {
            const option = new Option(item.Name, item.InternalName);
            option.disabled = item.Disabled;
            return option;
        }));
    });
    document.querySelectorAll('[data-key]').forEach(control => {
        const value = payload[control.dataset.key];
        if (control.type === 'checkbox') control.checked = !!value;
        else if (Array.isArray(value)) control.value = value.join('\n');
        else control.value = value ?? '';
    });
    document.querySelectorAll('[data-html]').forEach(e => e.innerHTML = payload[e.dataset.html] || '');
    document.querySelectorAll('[data-show]').forEach(e => e.hidden = !payload[e.dataset.show]);
    showTab(payload.stab || 'tab1');
    if (payload.spw) window.open(payload.spw);
}

function showTab(name) {
    document.querySelectorAll('[data-tab]').forEach(b => b.classList.toggle('selected', b.dataset.tab === name));
    document.querySelectorAll('section').forEach(s => s.hidden = s.id !== name);
}

// The option lists are the plugin's to fill, so they are left out of the settings sent back.
function changed(control) {
    const value = control.type === 'checkbox' ? control.checked
        : control.tagName === 'TEXTAREA' ? control.value.split('\n') : control.value;
    settings = Object.fromEntries(Object.entries(settings).filter(([key]) => !lists.includes(key)));
    settings[control.dataset.key] = value;
    send({ event: 'setSettings', context: context, payload: settings });
}

document.querySelectorAll('[data-key]').forEach(control =>
    control.addEventListener(control.tagName === 'TEXTAREA' ? 'input' : 'change', () => changed(control)));
document.querySelectorAll('[data-send]').forEach(button =>
    button.addEventListener('click', () => sendToPlugin({ [button.dataset.send]: button.dataset.value || '' })));
document.querySelectorAll('[data-tab]').forEach(button =>
    button.addEventListener('click', () => {
        showTab(button.dataset.tab);
        settings.stab = button.dataset.tab;
        sendToPlugin({ Tab: button.dataset.tab });
    }));
window.addEventListener('beforeunload', () => sendToPlugin({ property_inspector: 'propertyInspectorWillDisappear' }));
