/*
 * TikTok LIVE room (www.tiktok.com/@user/live), embedded as reader.tiktok-page.js; runs after
 * reader.chat-emotes.js. Chat rows carry data-e2e="chat-message", gift rows "gift-message" and the
 * pinned comment "pinned-message"; in each the sender is [data-e2e="message-owner-name"] (its
 * title holds the full name) beside the avatar image, and the rest of the row is the message, with
 * TikTok's emotes as images. A gift row names the gift in its text and image, "×N" giving the
 * count. A pin is posted each time a pinned-message element appears.
 */
readerChat.watch('__cylavikTikTok',
  '[data-e2e="chat-message"], [data-e2e="gift-message"], [data-e2e="pinned-message"]',
  function (row) {
    var role = row.getAttribute('data-e2e');
    var kind = role === 'gift-message' ? 'gift' : role === 'pinned-message' ? 'pin' : 'chat';
    var owner = row.querySelector('[data-e2e="message-owner-name"]');
    var name = owner ? (owner.getAttribute('title') || owner.textContent || '').trim() : '';
    var link = row.querySelector('a[href*="/@"]');
    var listener = link ? (link.getAttribute('href').split('/@')[1] || '').split(/[/?#]/)[0] : '';
    var body = row.querySelector('[data-e2e="message-content"]');
    if (!body) {
      // Without a marked body, the message is the owner's next sibling.
      body = owner && owner.parentElement ? owner.parentElement.nextElementSibling : null;
    }
    var content = readerChat.content(body);
    var avatar = Array.prototype.find.call(row.querySelectorAll('img'), function (img) { return !body || !body.contains(img); });
    var message = { kind: kind, name: name, listenerId: listener, text: content.text, stamps: content.stamps,
      avatarUrl: avatar ? avatar.src : '' };
    if (kind === 'gift') {
      var gift = body ? body.querySelector('img') : null;
      var times = /[×x]\s*(\d+)/.exec(content.text);
      message.giftName = gift ? (gift.getAttribute('alt') || '').trim() : '';
      message.giftImageUrl = gift ? gift.src : '';
      message.count = times ? parseInt(times[1], 10) : 1;
    }
    return message;
  });
