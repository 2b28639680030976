/*
 * Shared part of the live page scripts, embedded as reader.chat-emotes.js. BrowserLiveSession runs
 * it ahead of the platform's own script (reader.<platform id>-page.js), both inside one guard that
 * lets them run only in the top frame of the room page. readerChat.content reads a message element
 * into its text and emote stamps; readerChat.watch follows the chat for new message elements and
 * posts each one to the reader as a JSON string carrying the fields BrowserLiveSession.Decode
 * reads: kind, id, name, text, stamps, listenerId, avatarUrl and, for gifts, giftName,
 * giftImageUrl, count and unitCoins.
 */
var readerChat = {
  count: 0,

  /** A new id for a message the page gives none: prefix ("msg:", "gift:", "pin:"), time and a counter. */
  id: function (prefix) {
    readerChat.count += 1;
    return prefix + Date.now().toString(36) + '-' + readerChat.count;
  },

  /** The trimmed text of the first element under root matching selector, or "". */
  text: function (root, selector) {
    var element = root.querySelector(selector);
    return element ? (element.textContent || '').trim() : '';
  },

  /** The address of the first image under root matching selector, or "". */
  image: function (root, selector) {
    var element = root.querySelector(selector);
    return element ? (element.currentSrc || element.src || '') : '';
  },

  /**
   * The text of root, with each image standing for its alt text (U+FFFC when it has none), and a
   * stamp {at, length, token, imageUrl} for each image over the span it stands for. token(img)
   * names the emote; by default it is the alt text or the span.
   */
  content: function (root, token) {
    var text = '', stamps = [];
    var walk = function (node) {
      if (node.nodeType === 3) { text += node.nodeValue; return; }
      if (node.nodeType !== 1) return;
      if (node.tagName === 'IMG') {
        var alt = (node.getAttribute('alt') || '').trim();
        var span = alt && !/\s/.test(alt) ? alt : '\uFFFC';
        stamps.push({ at: text.length, length: span.length, token: (token && token(node)) || alt || span,
          imageUrl: node.currentSrc || node.src || '' });
        text += span;
        return;
      }
      for (var child = node.firstChild; child; child = child.nextSibling) walk(child);
    };
    if (root) walk(root);
    var start = text.length - text.replace(/^\s+/, '').length;
    stamps.forEach(function (stamp) { stamp.at -= start; });
    return { text: text.trim(), stamps: stamps };
  },

  post: function (message) {
    window.chrome.webview.postMessage(JSON.stringify(message));
  },

  /**
   * Watches the page for elements matching selector and posts what read(element) makes of each:
   * a message object, or null while the element is not filled in yet. Messages already on the page
   * when the watch starts are only remembered, so earlier chat is not read again. A message with
   * an id is posted once per id (lists that reuse their rows change an element's id); one without
   * is posted once per element and given a new id. flag marks the document, so installing the
   * script again on the same document starts no second watch.
   */
  watch: function (flag, selector, read) {
    if (window[flag]) return;
    window[flag] = true;
    var done = new WeakSet(), posted = new Set(), first = true, pending = false;
    var scan = function () {
      pending = false;
      var items = document.querySelectorAll(selector);
      for (var i = 0; i < items.length; i++) {
        var message = read(items[i]);
        if (!message || !message.text) continue;
        if (message.id) {
          if (posted.has(message.id)) continue;
          posted.add(message.id);
          if (posted.size > 2048) posted.delete(posted.values().next().value);
        } else {
          if (done.has(items[i])) continue;
          done.add(items[i]);
          message.id = readerChat.id(message.kind === 'chat' ? 'msg:' : message.kind + ':');
        }
        if (!first) readerChat.post(message);
      }
      first = false;
    };
    scan();
    new MutationObserver(function () {
      if (pending) return;
      pending = true;
      setTimeout(scan, 50);
    }).observe(document.documentElement, { childList: true, subtree: true, characterData: true });
  }
};
