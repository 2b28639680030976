// Small builders for the settings panel's sections, rows and inputs.
export function element(tag, props = {}, children = []) {
  const node = document.createElement(tag);
  for (const [key, value] of Object.entries(props)) {
    if (key === "class") node.className = value;
    else if (key === "text") node.textContent = value;
    else node.setAttribute(key, value);
  }
  for (const child of children) if (child) node.append(child);
  return node;
}

export function section(title, icon, rows) {
  return element("section", { class: "panel-section" }, [
    element("h2", {}, [element("i", { "data-lucide": icon }), title]),
    ...rows,
  ]);
}

export function row(label, control, hint) {
  return element("label", { class: "row" }, [
    element("span", { class: "row-label", text: label }),
    control,
    hint ? element("small", { class: "hint", text: hint }) : null,
  ]);
}

export function checkbox(name, label, hint) {
  return element("label", { class: "check" }, [
    element("input", { type: "checkbox", name }),
    element("span", { text: label }),
    hint ? element("small", { class: "hint", text: hint }) : null,
  ]);
}

export const color = (name) => element("input", { type: "color", name });

export function drawIcons() {
  if (window.lucide) window.lucide.createIcons({ icons: window.lucide.icons });
}
