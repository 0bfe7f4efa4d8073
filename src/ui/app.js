'use strict';
// 排版助手界面：所有功能都通过 chrome.webview 消息交给原生端（HostBridge）。
const $ = id => document.getElementById(id);
const editor = $('editor'), preview = $('preview');
const UICHECK = new URLSearchParams(location.search).has('uicheck');

const doc = { title: '', mdPath: '', projectPath: '' };
let themes = [], current = '', lastHtml = '', lastText = '', prefs = {};
let renderTimer = 0, draftTimer = 0, dragging = false;

// ---- 与原生端通信：{id, method, params} → {id, result} | {id, error}；原生端主动发 {event, data} ----
const pending = new Map();
let seq = 0;
function call(method, params = {}) {
  return new Promise((resolve, reject) => {
    const id = 'c' + (++seq);
    pending.set(id, { resolve, reject });
    chrome.webview.postMessage({ id, method, params });
  });
}
function post(event, data) { chrome.webview.postMessage({ event, data }); }

chrome.webview.addEventListener('message', e => {
  const m = e.data;
  // 授权变了：主题列表的回包里带着计划，一起刷新
  if (m.event === 'plan') return loadThemes().then(render).catch(showError(t('dlg.license')));
  if (m.event === 'prefs') return applyPrefs(m.data);
  const p = pending.get(m.id);
  if (!p) return;
  pending.delete(m.id);
  if (m.error != null) p.reject(new Error(m.error)); else p.resolve(m.result);
});

// ---- 小工具 ----
function el(tag, props = {}, ...kids) {
  const n = document.createElement(tag);
  for (const [k, v] of Object.entries(props)) {
    if (k.startsWith('on')) n[k] = v;
    else if (k === 'class') n.className = v;
    else n.setAttribute(k, v);
  }
  n.append(...kids.filter(k => k != null && k !== false));
  return n;
}
function status(msg, isError = false) { const s = $('status'); s.textContent = msg; s.className = isError ? 'error' : ''; }
const showError = label => e => status(t('failed', label.replace(/…$/, ''), e.message), true);
// 跑一个操作，出错就显示在状态栏
async function act(label, fn) {
  try { return await fn(); } catch (e) { showError(label)(e); }
}
const btn = (label, fn) => el('button', { onclick: () => act(label, fn) }, label);
const arr = r => Array.isArray(r) ? r : (r && (r.items || r.list || r.accounts || r.themes || r.tasks || r.products || r.data)) || [];
const stripExt = name => (name || '').replace(/\.[^.]+$/, '');
const themeName = id => (themes.find(x => x.id === id) || { name: id }).name;
const joinPath = (dir, name) => dir.replace(/[\\/]+$/, '') + (dir.includes('\\') ? '\\' : '/') + name;
// 预览里 assets 的 file:/// 图片浏览器不让加载，改走映射的虚拟主机
const forPreview = html => html.replace(/file:\/\/[^"'<>]*?\/assets\//gi, 'https://assets.gzh.app/');

// ---- 对话框（可叠放：关上一层回到上一层） ----
const stack = [];
function modal(title, body, buttons = [[t('close')]]) {
  if (!$('modal').hidden) stack.push([$('modal-title').textContent, [...$('modal-body').childNodes], [...$('modal-buttons').childNodes]]);
  $('modal-title').textContent = title;
  $('modal-body').replaceChildren(...body);
  $('modal-buttons').replaceChildren(...buttons.map(([label, fn]) => el('button', {
    onclick: async () => { if (fn && (await act(label, fn)) === false) return; closeModal(); },
  }, label)));
  $('modal').hidden = false;
}
function closeModal() {
  const prev = stack.pop();
  if (!prev) { $('modal').hidden = true; return; }
  $('modal-title').textContent = prev[0];
  $('modal-body').replaceChildren(...prev[1]);
  $('modal-buttons').replaceChildren(...prev[2]);
}
// 一组输入框。type: text | password | color | checkbox | select | folder（带「选择…」按钮）
function fieldsBox(fields) {
  const inputs = {};
  const node = el('div', {}, ...fields.map(f => {
    const input = f.type === 'select'
      ? el('select', {}, ...f.options.map(([v, l]) => el('option', { value: v }, l)))
      : el('input', { type: f.type === 'folder' ? 'text' : (f.type || 'text') });
    if (f.type === 'checkbox') input.checked = !!f.value; else if (f.value != null) input.value = f.value;
    inputs[f.key] = input;
    const pick = f.type === 'folder' && btn(t('pick'), async () => {
      const r = await call('pick.folder');
      if (!r.cancelled) input.value = r.path;
    });
    return el('label', { class: 'field' }, el('span', {}, f.label), input, pick);
  }));
  const values = () => Object.fromEntries(Object.entries(inputs).map(([k, i]) => [k, i.type === 'checkbox' ? i.checked : i.value.trim()]));
  const set = (k, v) => { inputs[k].value = v; };
  return { node, values, set };
}
function ask(title, fields) {
  return new Promise(resolve => {
    const box = fieldsBox(fields);
    modal(title, [box.node], [[t('cancel'), () => resolve(null)], [t('ok'), () => resolve(box.values())]]);
  });
}
function confirmBox(text) {
  return new Promise(resolve => modal(t('app.name'), [el('div', { class: 'msg' }, text)],
    [[t('cancel'), () => resolve(false)], [t('ok'), () => resolve(true)]]));
}
const msgBox = text => el('div', { class: 'msg' }, text);
const row = (lead, text, actions) => el('div', { class: 'row' }, lead,
  el('span', { class: 'grow', title: text }, text), ...actions.map(([l, fn]) => btn(l, fn)));

// ---- 编辑与预览 ----
function changed() {
  clearTimeout(renderTimer);
  renderTimer = setTimeout(render, 250);
  if (UICHECK) return;
  clearTimeout(draftTimer);
  draftTimer = setTimeout(saveDraft, 1000);
}
function setContent(md) { editor.value = md; changed(); }
function insertAtCursor(text) {
  editor.setRangeText(text, editor.selectionStart, editor.selectionEnd, 'end');
  editor.focus();
  changed();
}
// 导入的内容：编辑区有字就问替换还是追加
async function putImported(md) {
  if (!editor.value.trim() || await confirmBox(t('confirm.replace'))) setContent(md);
  else setContent(editor.value + '\n\n' + md);
}
async function render() {
  clearTimeout(renderTimer);
  try {
    const r = await call('render', { markdown: editor.value, themeId: current });
    lastHtml = r.html; lastText = r.text;
    preview.innerHTML = forPreview(r.html);
    if (r.theme !== current) { current = r.theme; showTheme(); }
    $('stats').textContent = t('status.render', r.blocks, r.chars, r.ms, themeName(current));
    if (r.warnings.length) status(t('status.warn', r.warnings.join('；')));
  } catch (e) { showError(t('preview.label'))(e); }
}
function saveDraft() {
  call('draft.save', { markdown: editor.value, theme: current, ...doc }).catch(showError(t('draft.label')));
}
function setTitle(name) {
  doc.title = name || '';
  const full = (doc.title || t('untitled')) + ' - ' + t('app.name');
  $('app-title').textContent = full;
  document.title = full;
  call('window', { action: 'title', title: full }).catch(() => {});
}
function applyPrefs(p) {
  prefs = p || {};
  editor.style.fontSize = (parseInt(prefs.editorFontSize, 10) || 14) + 'px';
}

// ---- 主题与版本 ----
async function loadThemes() {
  const r = await call('themes');
  themes = r.themes;
  if (r.current) current = r.current;
  if (!themes.some(x => x.id === current && !x.locked)) current = (themes.find(x => !x.locked) || themes[0] || {}).id || '';
  $('theme-list').replaceChildren(...themes.map(x => el('button', { onclick: () => { closeMenus(); chooseTheme(x.id); } },
    el('i', { class: 'swatch', style: 'background:' + x.color }), (x.locked ? '🔒 ' : '') + x.name,
    x.locked && el('span', { class: 'tag' }, t('theme.pro')))));
  showTheme();
  showPlan(r.plan);
}
const showTheme = () => { $('theme').textContent = t('theme.label') + '：' + themeName(current) + ' ▾'; };
const closeMenus = () => document.querySelectorAll('details.menu').forEach(d => { d.open = false; });
// 锁着的主题只提示要专业版，不切换
function chooseTheme(id) {
  const x = themes.find(th => th.id === id);
  if (!x) return;
  if (x.locked) { status(t('theme.locked', x.name), true); return; }
  current = x.id;
  showTheme();
  act(t('theme.label'), async () => {
    await call('theme.set', { id: x.id });
    await render();
    status(t('theme.changed', x.name));
  });
}
async function refreshPlan() { showPlan(await call('plan')); }
function showPlan(p) {
  if (!p) return;
  $('plan').textContent = p.label;
  $('plan').className = 'badge' + (p.pro ? ' pro' : '');
}

// ---- 文件 ----
async function openFile() {
  const r = await call('openFile');
  if (r.cancelled) return status(t('cancelled'));
  doc.mdPath = r.kind === 'markdown' && !/\.html?$/i.test(r.name) ? r.path : '';
  doc.projectPath = r.kind === 'project' ? r.path : '';
  if (r.theme && themes.some(x => x.id === r.theme && !x.locked)) { current = r.theme; showTheme(); }
  setContent(r.content);
  setTitle(r.title || stripExt(r.name));
  status(t('status.opened', r.name));
}
async function saveMd() {
  const r = await call('saveFile', { name: doc.title || t('untitled'), content: editor.value, kind: 'md', path: doc.mdPath });
  if (r.cancelled) return status(t('cancelled'));
  doc.mdPath = r.path;
  if (!doc.title) setTitle(stripExt(r.name));
  status(t('status.saved', r.path));
}
async function saveHtml() {
  if (!lastHtml) return status(t('status.noHtml'), true);
  const page = '<!doctype html><html lang="zh-CN"><head><meta charset="utf-8"></head>' +
    '<body style="max-width:680px;margin:0 auto;padding:24px">' + lastHtml + '</body></html>';
  const r = await call('saveFile', { name: doc.title || t('untitled'), content: page, kind: 'html' });
  if (r.cancelled) return status(t('cancelled'));
  status(t('status.saved', r.path));
}
async function saveProject() {
  const r = await call('project.save', { markdown: editor.value, title: doc.title, theme: current, path: doc.projectPath });
  if (r.cancelled) return status(t('cancelled'));
  doc.projectPath = r.path;
  if (!doc.title) setTitle(stripExt(r.name));
  status(t('status.project', r.path, r.assets));
}
async function clearDraft() {
  if (!await confirmBox(t('confirm.clearDraft'))) return;
  setContent('');
  clearTimeout(draftTimer);
  Object.assign(doc, { mdPath: '', projectPath: '' });
  setTitle('');
  await call('draft.clear');
  status(t('status.draftCleared'));
}

// ---- 导入 ----
async function importFile(kind) {
  const f = await call('pick.file', { title: t('import.' + kind), filter: t('filter.' + kind) });
  if (f.cancelled) return status(t('cancelled'));
  status(t('working', t('import.' + kind)));
  const r = await call('import.' + kind, { path: f.path });
  if (r.cancelled) return status(t('cancelled'));
  await putImported(r.markdown);
  Object.assign(doc, { mdPath: '', projectPath: '' });
  setTitle(stripExt(r.name));
  status(r.notes.length ? t('status.notes', r.notes.join('；')) : t('status.imported', r.name));
}
async function pasteHtml() {
  const r = await call('paste.html');
  insertAtCursor('\n:::html\n' + r.html + '\n:::\n');
  status(t('status.pasted'));
}
function addImage(file) {
  const rd = new FileReader();
  rd.onload = () => act(t('menu.assets'), async () => {
    const r = await call('saveAsset', { data: rd.result, ext: file.type.split('/')[1] || 'png' });
    insertAtCursor('\n![](' + r.url + ')\n');
    status(t('status.asset', r.url));
  });
  rd.readAsDataURL(file);
}
function takeImages(e, list) {
  const files = [...(list || [])].filter(f => f.type.startsWith('image/'));
  if (!files.length) return;
  e.preventDefault();
  files.forEach(addImage);
}

// ---- 导出 ----
async function copy() {
  const r = await call('copy', { html: lastHtml, text: lastText });
  status(t('status.copied', r.bytes));
}
async function exportFile(kind) {
  const title = t(kind === 'png' ? 'dlg.exportPng' : 'dlg.exportPdf');
  const v = await ask(title, [
    { key: 'folder', label: t('f.folder'), type: 'folder', value: prefs.exportDir || '' },
    { key: 'name', label: t('f.name'), value: (doc.title || t('untitled')) + '.' + kind },
    kind === 'png' && { key: 'width', label: t('f.width'), value: '750' },
  ].filter(Boolean));
  if (!v) return;
  if (!v.folder || !v.name) return status(t('failed', title, t('export.needPath')), true);
  status(t('working', title));
  const r = await call(kind === 'png' ? 'export.image' : 'export.pdf',
    { html: lastHtml, path: joinPath(v.folder, v.name), width: Number(v.width) || 750 });
  status(t('status.exported', r.path));
}
async function batch() {
  const v = await ask(t('dlg.batch'), [
    { key: 'inDir', label: t('f.inDir'), type: 'folder' },
    { key: 'outDir', label: t('f.outDir'), type: 'folder' },
    { key: 'format', label: t('f.format'), type: 'select', options: [['html', 'HTML'], ['png', 'PNG'], ['pdf', 'PDF']] },
  ]);
  if (!v) return;
  status(t('working', t('dlg.batch')));
  const r = await call('batch.run', { ...v, themeId: current });
  status(t('status.batch', r.done, r.total, r.failed.length, r.outDir), r.failed.length > 0);
  if (r.failed.length) modal(t('dlg.batch'), r.failed.map(f => msgBox(f.file + '：' + f.error)));
}

// ---- 自定义主题 ----
async function customTheme() {
  const th = themes.find(x => x.id === current) || {};
  const hex = c => /^#[0-9a-f]{6}$/i.test(c || '') ? c : '#07c160';
  const v = await ask(t('dlg.customTheme'), [
    { key: 'id', label: t('f.themeId'), value: 'my-' + current },
    { key: 'name', label: t('f.themeName'), value: (th.name || '') + t('theme.customSuffix') },
    { key: 'base', label: t('f.base'), type: 'select', options: themes.map(x => [x.id, x.name]), value: current },
    { key: 'primary', label: t('f.primary'), type: 'color', value: hex(th.color) },
    { key: 'body', label: t('f.body'), type: 'color', value: '#333333' },
  ]);
  if (!v) return;
  const r = await call('theme.save', { id: v.id, name: v.name, base: v.base, tokens: { primary: v.primary, body: v.body } });
  await loadThemes();
  status(t('status.themeSaved', r.id));
}
async function importTheme() {
  const r = await call('theme.import');
  if (r.cancelled) return status(t('cancelled'));
  await loadThemes();
  status(t('status.themeImported', r.id));
}
async function exportTheme() {
  const r = await call('theme.export', { id: current });
  if (r.cancelled) return status(t('cancelled'));
  status(t('status.themeExported', r.name));
}
function cloudThemes() {
  const list = el('div');
  const share = fieldsBox([{ key: 'public', label: t('f.public'), type: 'checkbox' }]);
  const byId = fieldsBox([{ key: 'id', label: t('f.shareId') }]);
  const fetchTheme = async id => {
    const r = await call('theme.fetch', { id });
    await loadThemes();
    status(t('status.themeImported', r.id));
  };
  const unshare = async id => { await call('theme.unshare', { id }); status(t('done', t('cloud.unshare'))); await load(); };
  const load = async () => {
    const items = arr(await call('theme.shared'));
    list.replaceChildren(...(items.length ? items.map(x => row(null, (x.name || x.id) + (x.public ? ' · ' + t('cloud.public') : ''),
      [[t('cloud.fetch'), () => fetchTheme(x.id)], [t('cloud.unshare'), () => unshare(x.id)]])) : [msgBox(t('cloud.empty'))]));
  };
  modal(t('dlg.cloud'), [
    el('h4', {}, t('cloud.share') + '：' + themeName(current)), share.node,
    btn(t('cloud.share'), async () => {
      const r = await call('theme.share', { id: current, public: share.values().public });
      byId.set('id', r.id || '');
      status(t('done', t('cloud.share')));
      await load();
    }),
    el('h4', {}, t('cloud.list')), list, btn(t('refresh'), load),
    el('h4', {}, t('cloud.byId')), byId.node,
    btn(t('cloud.fetch'), () => fetchTheme(byId.values().id)), btn(t('cloud.unshare'), () => unshare(byId.values().id)),
  ]);
  act(t('cloud.list'), load);
}

// ---- 素材 ----
function assetsPanel() {
  const list = el('div');
  const load = async () => {
    const items = await call('assets.list');
    list.replaceChildren(...(items.length ? items.map(a => row(el('img', { src: 'https://assets.gzh.app/' + a.name }),
      a.name + ' · ' + Math.ceil(a.size / 1024) + ' KB · ' + a.time, [
        [t('assets.insert'), () => { closeModal(); insertAtCursor('\n![](' + a.url + ')\n'); }],
        [t('assets.delete'), async () => {
          if (!await confirmBox(t('confirm.delete', a.name))) return;
          await call('assets.delete', { name: a.name });
          status(t('done', t('assets.delete')));
          await load();
        }],
      ])) : [msgBox(t('assets.empty'))]));
  };
  modal(t('dlg.assets'), [list]);
  act(t('dlg.assets'), load);
}

// ---- AI ----
function aiPanel() {
  const opts = fieldsBox([{ key: 'topic', label: t('f.topic') }, { key: 'tone', label: t('f.tone') }]);
  const list = el('div');
  const runTask = async id => {
    status(t('working', t('menu.ai')));
    const r = await call('ai.enhance', { task: id, markdown: editor.value, ...opts.values() });
    if (r.markdown) await putImported(r.markdown);
    status(t('ai.result', r.cost ?? '-', r.balance ?? '-'));
  };
  const show = tasks => list.replaceChildren(...tasks.map(x =>
    row(null, (x.name || x.title || x.id) + (x.desc ? ' — ' + x.desc : ''), [[t('ai.run'), () => runTask(x.id)]])));
  modal(t('dlg.ai'), [opts.node, el('h4', {}, t('ai.tasks')), list]);
  // 任务列表要授权；拿不到时仍给一个「写初稿」，点了会显示服务器/授权的答复
  call('ai.tasks').then(r => show(arr(r))).catch(e => { showError(t('ai.tasks'))(e); show([{ id: 'draft', name: t('ai.draft') }]); });
}

// ---- 公众号 ----
function wxPanel() {
  const list = el('div');
  const bind = fieldsBox([
    { key: 'appid', label: t('f.appid') }, { key: 'secret', label: t('f.secret'), type: 'password' },
    { key: 'alias', label: t('f.alias') }, { key: 'force', label: t('f.force'), type: 'checkbox' },
  ]);
  const firstHeading = (editor.value.match(/^#\s+(.+)$/m) || [])[1] || '';
  const pub = fieldsBox([
    { key: 'appid', label: t('f.appid') }, { key: 'title', label: t('f.title'), value: doc.title || firstHeading },
    { key: 'author', label: t('f.author'), value: prefs.author || '' }, { key: 'digest', label: t('f.digest') },
    { key: 'coverUrl', label: t('f.cover') },
  ]);
  const del = fieldsBox([{ key: 'appid', label: t('f.appid') }, { key: 'mediaId', label: t('f.mediaId') }]);
  const load = async () => {
    const items = arr(await call('wx.list'));
    list.replaceChildren(...(items.length ? items.map(a => row(null, (a.alias || a.name || '') + ' ' + a.appid, [
      [t('wx.use'), () => { pub.set('appid', a.appid); del.set('appid', a.appid); }],
      [t('wx.unbind'), async () => { await call('wx.unbind', { appid: a.appid }); status(t('done', t('wx.unbind'))); await load(); }],
    ])) : [msgBox(t('wx.empty'))]));
  };
  modal(t('dlg.wx'), [
    el('h4', {}, t('wx.accounts')), list, btn(t('refresh'), load),
    el('h4', {}, t('wx.bind')), bind.node,
    btn(t('wx.bind'), async () => { await call('wx.bind', bind.values()); status(t('done', t('wx.bind'))); await load(); }),
    btn(t('wx.unbind'), async () => { await call('wx.unbind', { appid: bind.values().appid }); status(t('done', t('wx.unbind'))); await load(); }),
    el('h4', {}, t('wx.publish')), pub.node,
    btn(t('wx.publish'), async () => {
      status(t('working', t('wx.publish')));
      const r = await call('wx.publish', { ...pub.values(), html: lastHtml });
      const mediaId = r.mediaId || r.media_id || '';
      del.set('appid', pub.values().appid);
      del.set('mediaId', mediaId);
      status(t('wx.published', mediaId));
    }),
    el('h4', {}, t('wx.draftDelete')), del.node,
    btn(t('wx.draftDelete'), async () => { await call('wx.draftDelete', del.values()); status(t('done', t('wx.draftDelete'))); }),
  ]);
  act(t('wx.accounts'), load);
}

// ---- 授权与商店 ----
function licensePanel() {
  const info = el('div');
  const code = fieldsBox([{ key: 'code', label: t('f.code') }]);
  const show = s => info.replaceChildren(
    ...[['lic.plan', s.label + '（' + s.plan + '）'], ['lic.code', s.code || '—'], ['lic.balance', s.balance],
      ['lic.accounts', s.maxAccounts], ['lic.machine', s.machineId],
      s.online !== undefined && ['lic.online', s.online ? '✓' : '✗']].filter(Boolean)
      .map(([k, v]) => el('div', { class: 'field' }, el('span', {}, t(k)), String(v ?? '—'))),
    ...(s.pro ? [] : [msgBox(t('lic.free'))]));
  const status_ = async () => show(await call('license.status'));
  modal(t('dlg.license'), [info, el('h4', {}, t('lic.activate')), code.node,
    btn(t('lic.activate'), async () => {
      const r = await call('license.activate', code.values());
      status(t('lic.activated', r.label, r.balance));
      await status_();
    }),
    btn(t('lic.refresh'), async () => { show(await call('license.refresh')); status(t('done', t('lic.refresh'))); }),
    btn(t('lic.signout'), async () => {
      if (!await confirmBox(t('lic.signout') + '？')) return;
      await call('license.signout');
      await loadThemes();
      await render();
      await status_();
      status(t('lic.signedOut'));
    }),
  ]);
  act(t('dlg.license'), status_);
}
function shopPanel() {
  const list = el('div');
  const order = fieldsBox([{ key: 'orderNo', label: t('f.orderNo') }]);
  const card = fieldsBox([{ key: 'key', label: t('f.card') }]);
  modal(t('dlg.shop'), [
    el('h4', {}, t('shop.products')), list,
    el('h4', {}, t('shop.order')), order.node,
    btn(t('shop.order'), async () => {
      const r = await call('shop.order', order.values());
      status(t('shop.status', r.status) + (r.licenseCode ? ' · ' + t('f.code') + ' ' + r.licenseCode : ''));
    }),
    el('h4', {}, t('shop.redeem')), card.node,
    btn(t('shop.redeem'), async () => {
      const r = await call('shop.redeem', card.values());
      status(t('shop.redeemed', r.added, r.balance));
    }),
  ]);
  act(t('shop.products'), async () => {
    const items = arr(await call('shop.products'));
    list.replaceChildren(...(items.length ? items.map(p => row(null, (p.name || p.title || p.id) + ' · ¥' + (p.price ?? '?'), [
      [t('shop.buy'), async () => {
        const r = await call('shop.buy', { product: p.id || p.code || p.sku });
        order.set('orderNo', r.orderNo);
        status(t('shop.ordered', r.orderNo, r.price));
      }],
    ])) : [msgBox(t('shop.empty'))]));
  });
}

// ---- 设置与帮助 ----
async function prefsPanel() {
  const p = await call('prefs.get');
  const box = fieldsBox([
    { key: 'editorFontSize', label: t('f.fontSize'), value: p.editorFontSize || '14' },
    { key: 'author', label: t('f.defaultAuthor'), value: p.author || '' },
    { key: 'exportDir', label: t('f.exportDir'), type: 'folder', value: p.exportDir || '' },
  ]);
  modal(t('dlg.prefs'), [box.node], [[t('cancel')], [t('ok'), async () => {
    await call('prefs.set', box.values());
    status(t('status.prefs'));
  }]]);
}
async function openUrl(url) { await call('app.open', { url }); status(t('status.opening')); }
async function checkUpdate() {
  status(t('working', t('update.check')));
  const r = await call('app.update');
  const text = t('update.result', r.current, r.latest || '—') + '\n' + (r.hasUpdate ? t('update.has') : t('update.none')) + (r.notes ? '\n' + r.notes : '');
  status(text.split('\n')[0]);
  modal(t('dlg.update'), [msgBox(text)], [r.url && [t('update.open'), () => openUrl(r.url)], [t('close')]].filter(Boolean));
}
async function openLink() {
  const v = await ask(t('dlg.link'), [{ key: 'url', label: t('f.url'), value: 'https://' }]);
  if (v) await openUrl(v.url);
}

// ---- 界面搭建 ----
const MENUS = [
  ['menu.file', [['file.open', openFile], ['file.save', saveMd], ['file.saveHtml', saveHtml], ['file.project', saveProject], ['draft.clear', clearDraft]]],
  ['menu.import', [['import.docx', () => importFile('docx')], ['import.pdf', () => importFile('pdf')], ['import.paste', pasteHtml]]],
  ['menu.export', [['export.copy', copy], ['export.png', () => exportFile('png')], ['export.pdf', () => exportFile('pdf')], ['export.batch', batch]]],
  ['menu.theme', [['theme.custom', customTheme], ['theme.import', importTheme], ['theme.export', exportTheme], ['theme.cloud', cloudThemes]]],
  ['menu.assets', assetsPanel], ['menu.ai', aiPanel], ['menu.wx', wxPanel],
  ['menu.account', [['license.open', licensePanel], ['shop.open', shopPanel]]],
  ['menu.more', [['prefs.open', prefsPanel], ['update.check', checkUpdate], ['link.open', openLink]]],
];
function buildUi() {
  $('toolbar').replaceChildren(...MENUS.map(([key, items]) => typeof items === 'function'
    ? el('details', { class: 'menu' }, el('summary', { onclick: e => { e.preventDefault(); closeMenus(); act(t(key), items); } }, t(key)))
    : el('details', { class: 'menu' }, el('summary', {}, t(key)), el('div', {},
      ...items.map(([k, fn]) => el('button', { onclick: () => { closeMenus(); act(t(k), fn); } }, t(k)))))),
  el('details', { class: 'menu right' }, el('summary', { id: 'theme' }), el('div', { id: 'theme-list' })));
  document.addEventListener('click', e => { if (!e.target.closest('details.menu')) closeMenus(); });
  document.addEventListener('keydown', e => { if (e.key === 'Escape' && !$('modal').hidden) closeModal(); });

  const win = action => call('window', { action }).catch(showError(t('app.name')));
  $('win-min').title = t('win.min'); $('win-min').onclick = () => win('minimize');
  $('win-max').title = t('win.max'); $('win-max').onclick = () => win('maximize');
  $('win-close').title = t('win.close'); $('win-close').onclick = () => win('close');
  // 无边框窗口：按住标题栏拖动，双击最大化
  $('titlebar').onmousedown = e => { if (e.button === 0 && !e.target.closest('button')) { dragging = true; win('drag'); } };
  document.addEventListener('mouseup', () => { if (dragging) { dragging = false; win('dragend'); } });
  $('titlebar').ondblclick = e => { if (!e.target.closest('button')) win('maximize'); };

  editor.placeholder = t('editor.placeholder');
  editor.addEventListener('input', changed);
  editor.addEventListener('paste', e => takeImages(e, e.clipboardData && e.clipboardData.files));
  editor.addEventListener('dragover', e => e.preventDefault());
  editor.addEventListener('drop', e => takeImages(e, e.dataTransfer && e.dataTransfer.files));
}

// --uicheck：界面自己检查主题列表、主题锁和预览，把结果发给原生端
async function selfCheck() {
  const lines = [];
  const check = (ok, text) => lines.push((ok ? 'PASS ' : 'FAIL ') + text);
  check(themes.length > 0 && $('theme-list').children.length === themes.length,
    t('check.themes', themes.length, themes.map(x => (x.locked ? '🔒' : '') + x.id).join(', ')));
  const locked = themes.find(x => x.locked);
  if (locked) {
    const before = current;
    chooseTheme(locked.id);
    check(current === before && $('status').textContent.includes(locked.name), t('check.lock', locked.id));
  }
  setContent(t('check.sample'));
  await render();
  check(!!preview.querySelector('section') && preview.textContent.includes(t('check.heading')), t('check.preview', lastHtml.length, current));
  check(!!$('plan').textContent, t('check.plan', $('plan').textContent));
  lines.push(lines.every(l => l.startsWith('PASS')) ? 'RESULT PASS' : 'RESULT FAIL');
  post('uicheck', { text: lines.join('\n') });
}

async function boot() {
  buildUi();
  setTitle('');
  applyPrefs(await call('prefs.get'));
  await refreshPlan();
  await loadThemes();
  post('ready', {});
  window.booted = true;
  if (UICHECK) return selfCheck();
  const d = await call('draft.load');
  if (d && typeof d.markdown === 'string') {
    Object.assign(doc, { mdPath: d.mdPath || '', projectPath: d.projectPath || '' });
    if (d.theme && themes.some(x => x.id === d.theme && !x.locked)) { current = d.theme; showTheme(); }
    editor.value = d.markdown;
    setTitle(d.title);
    await render();
    status(t('status.draftRestored'));
  } else {
    editor.value = t('sample.body');
    await render();
    status(t('status.ready'));
  }
}
boot().catch(e => {
  status(t('failed', t('app.name'), e.message), true);
  post('boot-error', { message: e.message || String(e) });
});
