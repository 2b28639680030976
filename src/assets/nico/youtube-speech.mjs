// Whether the comment filter also applies to speech: with it on, the reader skips comments with an
// excluded prefix and reads starred words as stars for every platform (YouTube included).
import { checkbox, section } from "./panel.mjs";

export function speechSection() {
  return section("読み上げ", "volume-2", [
    checkbox("applyToSpeech", "フィルターを読み上げにも使う",
      "オフにすると、表示しないコメントや隠した言葉もそのまま読み上げます"),
  ]);
}
