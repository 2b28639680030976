/*
 * Hidden YouTube live chat page (www.youtube.com/live_chat?v=<video>), embedded as
 * reader.youtube-emotes.js; YouTubeEmoteView runs it once the document has loaded. For each chat
 * message (yt-live-chat-text-message-renderer, whose id is the message id) that shows emoji
 * images, it posts a JSON string {video, id, text, stamps} for YouTubeEmoteFeed.Register: the
 * message text with each emoji as its alt text, and per emoji a stamp {at, length, token, imageUrl,
 * alternate}, token being the emoji id and alternate its :name: shortcut.
 */
(function () {
  var video = new URLSearchParams(location.search).get('v');
  var done = new Set();
  var read = function (item) {
    var message = item.querySelector('#message');
    if (!item.id || !message || done.has(item.id)) return;
    var text = '', stamps = [];
    var walk = function (node) {
      if (node.nodeType === 3) { text += node.nodeValue; return; }
      if (node.nodeType !== 1) return;
      if (node.tagName === 'IMG') {
        var alt = node.getAttribute('alt') || '';
        var span = alt && !/\s/.test(alt) ? alt : '\uFFFC';
        var shortcut = node.getAttribute('shared-tooltip-text') || '';
        stamps.push({ at: text.length, length: span.length, token: node.getAttribute('data-emoji-id') || span,
          imageUrl: node.src || '', alternate: shortcut.charAt(0) === ':' ? shortcut : '' });
        text += span;
        return;
      }
      for (var child = node.firstChild; child; child = child.nextSibling) walk(child);
    };
    walk(message);
    // Emoji images that have no address yet are read again once it is set.
    if (!stamps.length || !text || stamps.some(function (stamp) { return !stamp.imageUrl; })) return;
    done.add(item.id);
    window.chrome.webview.postMessage(JSON.stringify({ video: video, id: item.id, text: text, stamps: stamps }));
  };
  var scan = function () {
    var items = document.querySelectorAll('yt-live-chat-text-message-renderer');
    for (var i = 0; i < items.length; i++) read(items[i]);
  };
  var pending = false;
  scan();
  new MutationObserver(function () {
    if (pending) return;
    pending = true;
    setTimeout(function () { pending = false; scan(); }, 50);
  }).observe(document.documentElement, { childList: true, subtree: true, characterData: true, attributes: true, attributeFilter: ['src'] });
})();
