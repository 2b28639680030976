/*
 * The overlay page: applies the appearance the server filled into the page, then opens the
 * structured event stream and follows it. "appearance" frames restyle the page as they arrive,
 * "comment" frames add a comment (a pinned one replaces the pinned slot at the top), and "emotes"
 * frames replace the text of the shown comment with that id by its new inline parts.
 */
(function () {
  "use strict";
  var body = document.body, root = document.documentElement.style;
  var list = document.getElementById("comments"), pinned = document.getElementById("pinned");
  var format = window.CommentOverlayFormat, policy = window.CommentPolicy;
  var shown = 30, appearance = {};

  function parse(text) {
    try { var value = JSON.parse(text); return value && typeof value === "object" ? value : null; } catch (e) { return null; }
  }

  function set(name, value) { if (value) root.setProperty(name, value); else root.removeProperty(name); }

  function apply(next) {
    appearance = next;
    set("--original-font", next.originalFont ? '"' + next.originalFont + '", sans-serif' : "");
    set("--original-color", next.originalColor);
    set("--pinned-color", next.pinnedColor);
    body.classList.toggle("show-avatar", next.showAvatar === true);
    body.classList.toggle("hide-gifts", next.showGifts === false);
  }

  function add(frame) {
    if (!frame || typeof frame.original !== "string" || policy.hides(appearance, frame.original)) return;
    var item = format.render(frame, appearance);
    if (frame.pinned) {
      pinned.textContent = "";
      pinned.appendChild(item);
      pinned.hidden = false;
      return;
    }
    list.appendChild(item);
    while (list.children.length > shown) list.removeChild(list.firstElementChild);
  }

  function emotes(frame) {
    if (!frame || !frame.id || !Array.isArray(frame.parts)) return;
    Array.prototype.forEach.call(list.children, function (item) {
      if (item.getAttribute("data-id") === frame.id)
        format.fillText(item.querySelector(".text"), frame.parts, "", appearance);
    });
  }

  apply(parse(body.getAttribute("data-appearance")) || {});
  var stream = new EventSource("/api/live-comments/stream/" + encodeURIComponent(body.getAttribute("data-token")));
  stream.addEventListener("appearance", function (e) { var next = parse(e.data); if (next) apply(next); });
  stream.addEventListener("comment", function (e) { add(parse(e.data)); });
  stream.addEventListener("emotes", function (e) { emotes(parse(e.data)); });
  stream.addEventListener("open", function () { body.setAttribute("data-stream", "open"); });
  stream.addEventListener("error", function () { body.setAttribute("data-stream", "retrying"); });
})();
