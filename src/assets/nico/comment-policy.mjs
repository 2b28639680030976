// The comment filter: starring out listed words (filterMode) and hiding comments that start with an
// excluded prefix, one prefix a line. The limits are the reader's: 20 prefixes of 40 characters.
import { element, checkbox, row, section } from "./panel.mjs";

export function policySection() {
  return section("コメントのフィルター", "filter", [
    checkbox("filterMode", "不適切な言葉を＊で隠す"),
    row("表示しない先頭文字", element("textarea", { name: "excludePrefixes", rows: "3", spellcheck: "false" }),
      "この文字で始まるコメントは表示しません（1行に1つ、20個・各40文字まで）"),
  ]);
}

export function parsePrefixes(text) {
  const prefixes = [];
  for (const line of String(text).split(/\r?\n/)) {
    const value = line.trim();
    if (value === "" || prefixes.includes(value)) continue;
    if (value.length > 40 || /[\p{Cc}]/u.test(value)) throw new Error("先頭文字は制御文字なしの40文字までです。");
    prefixes.push(value);
  }
  if (prefixes.length > 20) throw new Error("先頭文字は20個までです。");
  return prefixes;
}

export const formatPrefixes = (prefixes) => (Array.isArray(prefixes) ? prefixes.join("\n") : "");
