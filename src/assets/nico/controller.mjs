// Messages to the reader through the browser control: every request carries a numeric id, and the
// reader's reply with the same id ({id, result} or {id, error}) settles it.
const bridge = window.chrome && window.chrome.webview;
const pending = new Map();
let last = 0;

if (bridge) {
  bridge.addEventListener("message", (event) => {
    let reply;
    try { reply = typeof event.data === "string" ? JSON.parse(event.data) : event.data; } catch { return; }
    const waiting = reply && pending.get(String(reply.id));
    if (!waiting) return;
    pending.delete(String(reply.id));
    if (reply.error) waiting.reject(new Error(reply.error));
    else waiting.resolve(reply.result);
  });
}

export function request(action, fields = {}) {
  if (!bridge) return Promise.reject(new Error("表示設定はコメントリーダーから開いてください。"));
  last = last % 99999999 + 1;
  const id = String(last);
  return new Promise((resolve, reject) => {
    pending.set(id, { resolve, reject });
    bridge.postMessage(JSON.stringify({ ...fields, id, action }));
  });
}

export const loadAppearance = () => request("load").then((result) => result.appearance || {});
export const saveAppearance = (appearance) => request("save", { appearance }).then((result) => result.appearance || {});
export const listFonts = () => request("fonts").then((result) => result.fonts || []);

// The reader closes the dialog and sends no reply.
export function closeEditor() {
  if (bridge) bridge.postMessage(JSON.stringify({ id: "0", action: "close" }));
  else window.close();
}
