/*
 * Turns one "comment" frame of the overlay stream into a list item: the avatar, a pinned badge,
 * the text (its inline emote parts when the frame has them, else the original text) and the gift
 * image. Text goes in as text nodes only; images are limited to https and the overlay's own emotes.
 */
(function () {
  "use strict";
  var policy = window.CommentPolicy;

  function imageUrl(value) {
    if (typeof value !== "string" || value === "") return "";
    if (value.indexOf("/assets/tiktok-comment-emojis/") === 0) return value;
    return /^https:\/\//i.test(value) ? value : "";
  }

  // A relative gift address belongs to the service's media host, as the reader checks it.
  function giftUrl(value) {
    try { return imageUrl(new URL(value, "https://media.streamservice.example/").href); } catch (e) { return ""; }
  }

  function image(className, url, alt) {
    var img = document.createElement("img");
    img.className = className;
    img.src = url;
    img.alt = alt || "";
    if (alt) img.title = alt;
    img.decoding = "async";
    img.referrerPolicy = "no-referrer";
    return img;
  }

  function fillText(target, parts, original, appearance) {
    target.textContent = "";
    if (Array.isArray(parts) && parts.length > 0) {
      parts.forEach(function (part) {
        var url = part && part.type === "image" ? imageUrl(part.url) : "";
        if (url) target.appendChild(image("emote", url, part.alt));
        else if (part) target.appendChild(document.createTextNode(policy.mask(appearance, part.type === "image" ? part.alt : part.text)));
      });
    } else {
      target.appendChild(document.createTextNode(policy.mask(appearance, original)));
    }
  }

  function render(frame, appearance) {
    var item = document.createElement("li");
    item.className = "comment" + (frame.pinned ? " pinned" : "") + (frame.kind === "gift" ? " gift" : "");
    if (frame.id) item.setAttribute("data-id", frame.id);
    var avatar = imageUrl(frame.avatarUrl);
    if (avatar) item.appendChild(image("avatar", avatar, ""));
    var body = document.createElement("div");
    body.className = "body";
    if (frame.pinned) {
      var badge = document.createElement("span");
      badge.className = "badge";
      badge.textContent = "ピン留め";
      body.appendChild(badge);
    }
    var text = document.createElement("span");
    text.className = "text";
    fillText(text, frame.parts, frame.original, appearance);
    body.appendChild(text);
    if (frame.kind === "gift") {
      var gift = giftUrl(frame.giftImageUrl);
      if (gift) body.appendChild(image("gift-image", gift, "ギフト"));
    }
    item.appendChild(body);
    return item;
  }

  window.CommentOverlayFormat = { render: render, fillText: fillText };
})();
