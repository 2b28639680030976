/*
 * Niconico Live watch page (live.nicovideo.jp/watch/lv...), embedded as reader.nicolive-page.js;
 * runs after reader.chat-emotes.js. The comment list is a table whose rows ([class*="table-row"])
 * are reused as it scrolls; a row holds the comment number ([class*="comment-number"]), the text
 * ([class*="comment-text"]) and, for named users, the name ([class*="user-name"]). The comment
 * number is the message id, so a reused row is posted only when it shows a new comment. Rows
 * marked as anything but a normal comment (data-comment-type) are left out.
 */
readerChat.watch('__cylavikNicolive', '[class*="table-row"]', function (row) {
  var type = row.getAttribute('data-comment-type');
  var number = readerChat.text(row, '[class*="comment-number"]');
  if ((type && type !== 'normal') || !/^\d+$/.test(number)) return null;
  var content = readerChat.content(row.querySelector('[class*="comment-text"]'));
  return {
    kind: 'chat',
    id: 'msg:' + number,
    name: readerChat.text(row, '[class*="user-name"]'),
    listenerId: row.getAttribute('data-user-id') || '',
    text: content.text,
    stamps: content.stamps
  };
});
