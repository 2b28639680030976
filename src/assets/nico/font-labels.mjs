// Japanese names for common Windows fonts, so the picker shows what the user knows them by.
const labels = {
  "Yu Gothic": "游ゴシック",
  "Yu Gothic UI": "游ゴシック UI",
  "Yu Mincho": "游明朝",
  "Meiryo": "メイリオ",
  "Meiryo UI": "メイリオ UI",
  "MS Gothic": "ＭＳ ゴシック",
  "MS PGothic": "ＭＳ Ｐゴシック",
  "MS UI Gothic": "MS UI Gothic",
  "MS Mincho": "ＭＳ 明朝",
  "MS PMincho": "ＭＳ Ｐ明朝",
  "BIZ UDGothic": "BIZ UDゴシック",
  "BIZ UDPGothic": "BIZ UDPゴシック",
  "BIZ UDMincho": "BIZ UD明朝",
  "UD Digi Kyokasho N-R": "UD デジタル 教科書体 N-R",
};

export function fontLabel(family, label) {
  return labels[family] || (label && label !== family ? label : family);
}
