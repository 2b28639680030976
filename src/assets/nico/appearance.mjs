// Between the form and the appearance the reader stores: fill shows stored values (missing ones as
// the overlay's defaults), read builds the next appearance on top of the loaded one, so keys this
// page does not edit are saved back unchanged, and preview styles the sample comments.
import { formatPrefixes, parsePrefixes } from "./comment-policy.mjs";

export const defaults = {
  originalFont: "", originalColor: "#ffffff", pinnedColor: "#ffd54a",
  showGifts: true, showAvatar: false, filterMode: false, applyToSpeech: true, excludePrefixes: [],
};

export function fill(form, appearance) {
  const value = { ...defaults, ...appearance };
  const fields = form.elements;
  fields.originalFont.value = value.originalFont;
  fields.originalColor.value = value.originalColor;
  fields.pinnedColor.value = value.pinnedColor;
  for (const key of ["showGifts", "showAvatar", "filterMode", "applyToSpeech"]) fields[key].checked = value[key] === true;
  fields.excludePrefixes.value = formatPrefixes(value.excludePrefixes);
}

export function read(form, loaded) {
  const fields = form.elements;
  const next = { ...loaded };
  if (fields.originalFont.value) next.originalFont = fields.originalFont.value;
  else delete next.originalFont;
  next.originalColor = fields.originalColor.value;
  next.pinnedColor = fields.pinnedColor.value;
  for (const key of ["showGifts", "showAvatar", "filterMode", "applyToSpeech"]) next[key] = fields[key].checked;
  next.excludePrefixes = parsePrefixes(fields.excludePrefixes.value);
  return next;
}

export function preview(target, appearance) {
  const value = { ...defaults, ...appearance };
  target.style.setProperty("--original-font", value.originalFont ? `"${value.originalFont}", sans-serif` : "");
  target.style.setProperty("--original-color", value.originalColor);
  target.style.setProperty("--pinned-color", value.pinnedColor);
  target.classList.toggle("show-avatar", value.showAvatar);
  target.classList.toggle("hide-gifts", !value.showGifts);
}
