/*
 * The comment log page. It asks the host for its state once, shows the entries and applies what
 * the host pushes: a full state, or the new entries together with the oldest seq the host still
 * keeps. Every command except "state" carries the scope that the state gave. The header drags,
 * minimizes and closes the window. The panels edit the window settings, mutes, aliases and the
 * entry greeting, and a chosen comment can be read aloud (speech-test).
 */
(function () {
  'use strict';
  var bridge = window.suikaLogBridge;
  var state = null, entries = [], muted = new Set(), aliases = new Map(), chosen = null, voices = [];

  function $(id) { return document.getElementById(id); }
  function showError(text) { var line = $('error'); line.textContent = text || ''; line.hidden = !text; }
  function showPanel(id) {
    ['settings', 'listener', 'entry'].forEach(function (name) { $(name).hidden = name !== id; });
  }

  function send(action, fields) {
    var command = Object.assign({ action: action }, fields || {});
    if (action !== 'state' && state) command.scope = state.scope;
    return bridge.request(command).catch(function (error) { showError(error.message); throw error; });
  }

  function applyState(next) {
    state = next;
    muted = new Set(next.muted.map(function (item) { return item.key; }));
    aliases = new Map(next.aliases.map(function (item) { return [item.key, item.alias]; }));
    entries = next.entries.slice();
    showError(next.error);
    applySettings(next.settings);
    document.title = $('title').textContent = next.view === 'gift' ? 'ギフトログ' : 'コメントログ';
    renderLog();
    renderListeners();
  }

  // Rows older than the host's oldest have left its log; only seqs past the last one shown are new.
  function applyChange(change) {
    if (!state || change.scope !== state.scope) return;
    var last = entries.length ? entries[entries.length - 1].seq : 0;
    entries = entries.filter(function (entry) { return entry.seq >= change.oldest; })
      .concat(change.entries.filter(function (entry) { return entry.seq > last; }));
    renderLog();
  }

  function applySettings(settings) {
    var style = document.body.style;
    document.body.className = 'theme-' + settings.theme + (settings.textOutline ? ' outline' : '');
    style.setProperty('--font-size', settings.fontSize + 'px');
    style.setProperty('--background-alpha', settings.backgroundOpacity / 100);
    style.setProperty('--text-alpha', settings.textOpacity / 100);
    var form = $('settings-form');
    Array.prototype.forEach.call(form.elements, function (field) {
      if (!field.name || !(field.name in settings)) return;
      if (field.type === 'checkbox') field.checked = !!settings[field.name];
      else field.value = settings[field.name];
    });
  }

  function image(url, alt, className) {
    var picture = document.createElement('img');
    picture.src = url; picture.alt = alt; picture.className = className;
    // A picture that cannot load is shown as its text.
    picture.onerror = function () { picture.replaceWith(document.createTextNode(alt)); };
    return picture;
  }

  function span(className, text) {
    var element = document.createElement('span');
    element.className = className;
    element.textContent = text;
    return element;
  }

  function displayName(entry) { return aliases.get(entry.listenerKey) || entry.name; }

  function render(entry) {
    var row = document.createElement('article');
    row.className = 'entry ' + entry.kind;
    var time = new Date(entry.time);
    row.appendChild(span('time', time.toLocaleTimeString('ja-JP', { hour: '2-digit', minute: '2-digit' })));
    if (entry.avatarUrl) row.appendChild(image(entry.avatarUrl, '', 'avatar'));
    row.appendChild(span('name', displayName(entry)));
    if (entry.visit) row.appendChild(span('visit', entry.visit.first ? '初見' : entry.visit.days + '日ぶり'));
    var body = span('text', '');
    if (entry.kind === 'gift') {
      if (entry.giftImageUrl) body.appendChild(image(entry.giftImageUrl, '', 'gift-image'));
      body.appendChild(document.createTextNode(entry.giftName + (entry.quantity ? ' ×' + entry.quantity : '')));
      if (entry.giftTotalCoins !== null) body.appendChild(span('coins', entry.giftTotalCoins + 'コイン'));
    } else if (entry.parts && entry.parts.length) {
      entry.parts.forEach(function (part) {
        body.appendChild(part.type === 'image' ? image(part.url, part.alt, 'emote') : document.createTextNode(part.text));
      });
    } else body.textContent = entry.text;
    row.appendChild(body);
    row.addEventListener('click', function () { choose(entry); });
    return row;
  }

  function renderLog() {
    var log = $('log'), atBottom = log.scrollTop + log.clientHeight >= log.scrollHeight - 4;
    var shown = entries.filter(function (entry) { return !muted.has(entry.listenerKey); });
    log.replaceChildren.apply(log, shown.map(render));
    if (!shown.length) log.appendChild(span('empty', 'コメントを待っています'));
    if (atBottom) log.scrollTop = log.scrollHeight;
  }

  function renderListeners() {
    var list = $('listeners'), keys = new Set(Array.from(muted).concat(Array.from(aliases.keys())));
    list.replaceChildren();
    keys.forEach(function (key) {
      var item = document.createElement('li'), alias = aliases.get(key) || '';
      item.appendChild(span('key', key + (alias ? '（' + alias + '）' : '') + (muted.has(key) ? ' ミュート中' : '')));
      var undo = document.createElement('button');
      undo.type = 'button';
      undo.textContent = muted.has(key) ? 'ミュート解除' : 'あだ名を消す';
      undo.addEventListener('click', function () {
        send('listener', muted.has(key) ? { key: key, alias: alias, muted: false } : { key: key, alias: '', muted: false }).then(applyState);
      });
      item.appendChild(undo);
      list.appendChild(item);
    });
    if (!keys.size) list.appendChild(span('muted', 'ありません'));
  }

  function choose(entry) {
    chosen = entry;
    $('listener-name').textContent = displayName(entry);
    $('listener-key').textContent = entry.listenerKey || 'このリスナーはミュートやあだ名の対象にできません。';
    var form = $('listener-form');
    form.hidden = !entry.listenerKey;
    form.elements.alias.value = aliases.get(entry.listenerKey) || '';
    form.elements.muted.checked = muted.has(entry.listenerKey);
    $('speak-entry').disabled = entry.kind === 'gift';
    showPanel('listener');
  }

  function number(field) { return field.value === '' ? null : Number(field.value); }

  function fillEntry(settings) {
    var form = $('entry-form'), select = form.elements.voice;
    select.replaceChildren(new Option('標準の声', ''));
    voices.forEach(function (voice) { select.appendChild(new Option(voice.name, voice.id)); });
    ['sound', 'speak', 'dailySuper'].forEach(function (name) { form.elements[name].checked = !!settings[name]; });
    form.elements.mode.value = settings.mode;
    select.value = settings.voice;
    form.elements.text.value = settings.text;
    form.elements.minGifter.value = settings.minGifter === null ? '' : settings.minGifter;
    form.elements.minMember.value = settings.minMember === null ? '' : settings.minMember;
    form.elements.upload.value = '';
    $('recording').textContent = settings.recording ? '録音：' + settings.recording.name : '録音はありません';
  }

  function readUpload(file) {
    return new Promise(function (resolve, reject) {
      if (!file) { resolve(null); return; }
      var reader = new FileReader();
      reader.onload = function () { resolve({ name: file.name, base64: String(reader.result).split(',')[1] || '' }); };
      reader.onerror = function () { reject(reader.error); };
      reader.readAsDataURL(file);
    });
  }

  function wire() {
    $('bar').addEventListener('mousedown', function (event) {
      if (event.button === 0 && !event.target.closest('button')) send('drag');
    });
    $('minimize').addEventListener('click', function () { send('minimize'); });
    $('close').addEventListener('click', function () { send('close'); });
    $('show-settings').addEventListener('click', function () { showPanel('settings'); });
    $('show-entry').addEventListener('click', function () {
      send('entry-action-state').then(function (result) { voices = result.voices; fillEntry(result.settings); showPanel('entry'); });
    });
    Array.prototype.forEach.call(document.querySelectorAll('.done'), function (button) {
      button.addEventListener('click', function () { showPanel(null); });
    });
    $('settings-form').addEventListener('submit', function (event) {
      event.preventDefault();
      var values = {};
      Array.prototype.forEach.call(event.target.elements, function (field) {
        if (!field.name) return;
        values[field.name] = field.type === 'checkbox' ? field.checked : field.type === 'select-one' ? field.value : Number(field.value);
      });
      send('settings', { values: values }).then(applyState);
    });
    $('mute-form').addEventListener('submit', function (event) {
      event.preventDefault();
      var form = event.target;
      send('mute-add', { source: form.elements.source.value, id: form.elements.id.value }).then(function (next) { form.reset(); applyState(next); });
    });
    $('listener-form').addEventListener('submit', function (event) {
      event.preventDefault();
      var form = event.target;
      send('listener', { key: chosen.listenerKey, alias: form.elements.alias.value, muted: form.elements.muted.checked })
        .then(function (next) { applyState(next); showPanel(null); });
    });
    $('speak-entry').addEventListener('click', function () { send('speech-test', { seq: chosen.seq }).then(function () { showError(''); }); });
    $('entry-form').addEventListener('submit', function (event) {
      event.preventDefault();
      var form = event.target;
      readUpload(form.elements.upload.files[0]).then(function (upload) {
        var values = {
          sound: form.elements.sound.checked, speak: form.elements.speak.checked, mode: form.elements.mode.value,
          voice: form.elements.voice.value, text: form.elements.text.value, dailySuper: form.elements.dailySuper.checked,
          minGifter: number(form.elements.minGifter), minMember: number(form.elements.minMember)
        };
        if (upload) values.upload = upload;
        return send('entry-action-save', { values: values });
      }).then(function (result) { fillEntry(result.settings); showError(''); });
    });
  }

  if (window.lucide) window.lucide.createIcons();
  wire();
  if (!bridge) { showError('コメントログはコメントリーダーから開いてください。'); return; }
  bridge.onPush(function (message) { if (message.state) applyState(message.state); else applyChange(message.change); });
  send('state').then(applyState);
})();
