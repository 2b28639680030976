// The overlay's appearance editor: loads the stored appearance and the installed fonts from the
// reader, shows them in the form with a live preview, and saves through the reader, which checks
// the values and passes a saved change on to open overlays.
import { closeEditor, listFonts, loadAppearance, saveAppearance } from "./controller.mjs";
import { checkbox, color, drawIcons, element, row, section } from "./panel.mjs";
import { fill, preview, read } from "./appearance.mjs";
import { fontPicker, setFonts } from "./comment-font-picker.mjs";
import { policySection } from "./comment-policy.mjs";
import { speechSection } from "./youtube-speech.mjs";

const form = document.getElementById("settings");
const status = document.getElementById("status");
const sample = document.getElementById("preview");
const save = document.getElementById("save");
const font = fontPicker("originalFont");
let loaded = {};

document.getElementById("sections").append(
  section("文字", "type", [
    row("フォント", font),
    row("文字の色", color("originalColor")),
    row("ピン留めの色", color("pinnedColor")),
  ]),
  section("表示", "layout-list", [
    checkbox("showGifts", "ギフトを表示する"),
    checkbox("showAvatar", "アイコンを表示する"),
  ]),
  policySection(),
  speechSection(),
);

for (const [text, pinned] of [["リスナー：こんばんは！", false], ["ピン留めされたコメント", true]]) {
  sample.append(element("li", { class: "comment" + (pinned ? " pinned" : "") }, [
    element("span", { class: "avatar" }),
    element("div", { class: "body" }, [pinned ? element("span", { class: "badge", text: "ピン留め" }) : null, text]),
  ]));
}
drawIcons();

function say(text, error = false) {
  status.textContent = text;
  status.classList.toggle("error", error);
}

function refresh() {
  try { preview(sample, read(form, loaded)); } catch { /* the prefix list is checked on save */ }
}

form.addEventListener("input", refresh);
form.addEventListener("submit", async (event) => {
  event.preventDefault();
  save.disabled = true;
  try {
    loaded = await saveAppearance(read(form, loaded));
    fill(form, loaded);
    refresh();
    say("保存しました。オーバーレイに反映されます。");
  } catch (error) {
    say(error.message, true);
  } finally {
    save.disabled = false;
  }
});
document.getElementById("close").addEventListener("click", closeEditor);

(async () => {
  try {
    loaded = await loadAppearance();
    setFonts(font, await listFonts(), loaded.originalFont);
    fill(form, loaded);
    refresh();
    save.disabled = false;
    say("");
  } catch (error) {
    say(error.message, true);
  }
})();
