// Page-side end of the kiosk service's JS bridge, injected into the kiosk page and served by the service at
// GET /bridge/jsbridge.js. It keeps a socket open to wss://localhost:1337/jsbridge and hands each message to
// the page as a window event named after its MessageType, the message itself in event.detail:
//   window.addEventListener("scanner/code-scanned", function (e) { use(e.detail.Code); });
// The service sends {"MessageType":"heartbeat"} every 1.5 s; when none has come for 5 s the socket is closed
// with code 4000 (the service logs it as a reconnect) and opened again; a closed socket is reopened after 1 s.
(function () {
    var url = "wss://localhost:1337/jsbridge";
    var socket = null;
    var lastHeartbeat = 0;

    function connect() {
        socket = new WebSocket(url);
        lastHeartbeat = Date.now();
        socket.onmessage = function (event) {
            var message;
            try {
                message = JSON.parse(event.data);
            } catch (e) {
                return;
            }
            if (message.MessageType === "heartbeat") {
                lastHeartbeat = Date.now();
            }
            window.dispatchEvent(new CustomEvent(message.MessageType, { detail: message }));
        };
        socket.onclose = function (event) {
            if (event.target === socket) {
                socket = null;
                setTimeout(connect, 1000);
            }
        };
    }

    setInterval(function () {
        if (socket && socket.readyState === WebSocket.OPEN && Date.now() - lastHeartbeat > 5000) {
            var stale = socket;
            socket = null;
            stale.close(4000, "reconnect");
            connect();
        }
    }, 1000);

    connect();
})();
