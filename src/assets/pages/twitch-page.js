/*
 * Twitch popout chat (www.twitch.tv/popout/<channel>/chat), embedded as reader.twitch-page.js; runs
 * after reader.chat-emotes.js. Each chat line is .chat-line__message with the sender's login in
 * data-a-user, the display name in [data-a-target="chat-message-username"] and the message in
 * [data-a-target="chat-line-message-body"], emotes being images whose alt is the emote code.
 */
readerChat.watch('__cylavikTwitch', '.chat-line__message', function (line) {
  var content = readerChat.content(line.querySelector('[data-a-target="chat-line-message-body"]'));
  return {
    kind: 'chat',
    name: readerChat.text(line, '[data-a-target="chat-message-username"]'),
    listenerId: line.getAttribute('data-a-user') || '',
    text: content.text,
    stamps: content.stamps
  };
});
