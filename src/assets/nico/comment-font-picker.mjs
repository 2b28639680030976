// The font choice: "" keeps the overlay's default font; the list comes from the reader's installed
// fonts, and a saved font that is not installed stays selectable.
import { element } from "./panel.mjs";
import { fontLabel } from "./font-labels.mjs";

export function fontPicker(name) {
  return element("select", { name }, [element("option", { value: "", text: "既定のフォント" })]);
}

export function setFonts(select, fonts, current) {
  const families = new Map();
  for (const font of fonts) if (font && font.family) families.set(font.family, fontLabel(font.family, font.label));
  if (current && !families.has(current)) families.set(current, fontLabel(current) + "（未インストール）");
  select.replaceChildren(element("option", { value: "", text: "既定のフォント" }));
  [...families].sort((a, b) => a[1].localeCompare(b[1], "ja")).forEach(([family, label]) => {
    select.append(element("option", { value: family, text: label, style: `font-family: "${family}"` }));
  });
  select.value = current || "";
}
