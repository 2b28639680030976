/*
 * The overlay's display filter, the same rules NicoSettings.SpeechText applies to speech: a comment
 * whose text starts with an excluded prefix is not shown, and with filterMode on each listed word
 * is replaced by one star per character. Text is compared in NFKC form, so full-width forms match.
 */
(function () {
  "use strict";
  // Control, zero-width and direction characters cannot hide an excluded prefix.
  var hidden = /[\x00-\x1f\x7f-\x9f\u200b-\u200f\u202a-\u202e\u2060-\u2069\ufeff]/g;
  var words = /死ね|しね|殺すぞ|ころすぞ|自殺しろ|きもい|キモい|くたばれ|ちんこ|まんこ|おっぱい|セックス|レイプ|(?<![a-z])(?:fuck(?:ing|er|ers)?|shit|bitch(?:es)?|asshole|cunt|nigger|faggot)(?![a-z])/gi;

  function width(text, at) { return text.codePointAt(at) > 0xffff ? 2 : 1; }

  function hides(appearance, text) {
    var prefixes = appearance && appearance.excludePrefixes;
    if (!Array.isArray(prefixes) || prefixes.length === 0) return false;
    var normalized = String(text || "").replace(hidden, " ").normalize("NFKC").trimStart();
    return prefixes.some(function (prefix) { return typeof prefix === "string" && prefix && normalized.indexOf(prefix) === 0; });
  }

  function mask(appearance, text) {
    text = String(text || "");
    if (!appearance || appearance.filterMode !== true) return text;
    // Each normalized character remembers where its source character starts in text.
    var normalized = "", map = [];
    for (var at = 0; at < text.length; at += width(text, at)) {
      var piece = text.substr(at, width(text, at)).normalize("NFKC");
      normalized += piece;
      for (var i = 0; i < piece.length; i++) map.push(at);
    }
    var output = "", last = 0, hit;
    words.lastIndex = 0;
    while ((hit = words.exec(normalized)) !== null) {
      var start = map[hit.index], end = map[hit.index + hit[0].length - 1];
      var stop = end + width(text, end);
      if (start < last) continue;
      output += text.slice(last, start);
      for (var c = start; c < stop; c += width(text, c)) output += "*";
      last = stop;
    }
    return output + text.slice(last);
  }

  window.CommentPolicy = { hides: hides, mask: mask };
})();
