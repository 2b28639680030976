/*
 * TwitCasting broadcaster page (twitcasting.tv/<user>), embedded as reader.twitcasting-page.js;
 * runs after reader.chat-emotes.js. Each comment is a .tw-comment-item with the sender in
 * .tw-comment-item-name, the sender's icon in .tw-comment-item-icon, the page link to the sender
 * and the message in .tw-comment-item-comment; data-comment-id, when present, is its id.
 */
readerChat.watch('__cylavikTwitCasting', '.tw-comment-item', function (item) {
  var content = readerChat.content(item.querySelector('.tw-comment-item-comment'));
  var link = item.querySelector('a[href^="/"]');
  var number = item.getAttribute('data-comment-id');
  return {
    kind: 'chat',
    id: number ? 'msg:' + number : '',
    name: readerChat.text(item, '.tw-comment-item-name'),
    listenerId: link ? link.getAttribute('href').replace(/^\/+/, '').split(/[/?#]/)[0] : '',
    avatarUrl: readerChat.image(item, 'img.tw-comment-item-icon, .tw-comment-item-icon img'),
    text: content.text,
    stamps: content.stamps
  };
});
