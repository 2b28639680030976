/*
 * reader.suika-log-bridge.js: the reader adds this before the comment log page's own scripts run
 * (ShowLogPage passes it as OpenAssetDialog's preload). It gives the page one small object over
 * chrome.webview. suikaLogBridge.request(command) posts {id, command} as a string message to
 * LogRequest and resolves with the reply's result, or rejects with its error. onPush(handler)
 * receives the messages the host sends unasked: {state} with a full state, {change} with new
 * entries.
 */
(function () {
  if (window.suikaLogBridge || !window.chrome || !window.chrome.webview) return;
  var webview = window.chrome.webview, last = 0, waiting = {}, handlers = [];
  webview.addEventListener('message', function (event) {
    var message = event.data;
    if (typeof message === 'string') {
      try { message = JSON.parse(message); } catch (e) { return; }
    }
    if (!message || typeof message !== 'object') return;
    // A reply carries the id of its request; id 0 answers a request the host could not read.
    if (typeof message.id === 'number') {
      var pending = waiting[message.id];
      if (!pending) return;
      delete waiting[message.id];
      if (message.error !== undefined) pending.reject(new Error(message.error));
      else pending.resolve(message.result);
      return;
    }
    if (message.state || message.change) handlers.forEach(function (handler) { handler(message); });
  });
  window.suikaLogBridge = Object.freeze({
    request: function (command) {
      var id = ++last;
      return new Promise(function (resolve, reject) {
        waiting[id] = { resolve: resolve, reject: reject };
        webview.postMessage(JSON.stringify({ id: id, command: command }));
      });
    },
    onPush: function (handler) { handlers.push(handler); }
  });
})();
