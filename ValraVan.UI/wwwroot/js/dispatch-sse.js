// Server-sent event subscriptions for Blazor components, one EventSource per connection key.
window.DispatchSse = (function () {
    const sources = {};

    function open(key, url, eventType, onData) {
        disconnect(key);
        const es = new EventSource(url);
        es.addEventListener(eventType, e => onData(e.data));
        sources[key] = es;
    }

    // Calls dotNetRef[method]() for each event of eventType; with focusKey set, only for events
    // whose JSON payload names no focus key or that focus key.
    function connect(key, url, eventType, focusKey, dotNetRef, method) {
        open(key, url, eventType, data => {
            if (focusKey) {
                try {
                    const p = JSON.parse(data);
                    const k = p && (p.focusKey ?? p.FocusKey);
                    if (k && k !== focusKey) return;
                } catch { /* not JSON: pass it on */ }
            }
            dotNetRef.invokeMethodAsync(method);
        });
    }

    // Calls dotNetRef[method](data) with each event's raw data string.
    function connectWithData(key, url, eventType, dotNetRef, method) {
        open(key, url, eventType, data => dotNetRef.invokeMethodAsync(method, data));
    }

    function disconnect(key) {
        if (sources[key]) { sources[key].close(); delete sources[key]; }
    }

    return { connect, connectWithData, disconnect };
})();
