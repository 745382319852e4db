'use strict';
// The board page. It talks to the host only through JSON strings over chrome.webview.
const W = window.chrome && chrome.webview, $ = s => document.querySelector(s);
const post = o => W && W.postMessage(JSON.stringify(o));
onerror = (msg, src, line) => post({ cmd: 'log', text: msg + ' ' + src + ':' + line });
onunhandledrejection = e => post({ cmd: 'log', text: 'unhandled: ' + e.reason });

const L = {
    en: {
        home: 'Home', settings: 'Settings', q: 'Search', select: 'Select', pickHint: 'picked, click cards in the order to paste them',
        use: 'Paste in this order with', cancel: 'Cancel', paste: 'Paste', copy: 'Copy', ocr: 'Text from image', del: 'Delete',
        open: 'Open', qr: 'QR', rgb: 'RGB', hsl: 'HSL', wa: 'WhatsApp', call: 'Call', lang: 'Language', theme: 'Theme',
        system: 'System', dark: 'Dark', light: 'Light', blur: 'Hide when the board loses focus', login: 'Start at login',
        ignore: 'Ignored apps', add: 'Add', shots: 'Add screenshots', board: 'Board', exp: 'Export board', imp: 'Import board',
        quit: 'Quit ClipGrid', keys: 'Shortcuts', kOpen: 'Open ClipGrid', kNext: 'Paste the next picked clip',
        restoreQ: 'Your saved board could not be read. A backup is available.', restore: 'Restore', copied: 'Copied',
        copyFailed: 'Could not copy', saved: 'Board saved', saveFailed: 'Board not saved', noText: 'No text found', pic: 'Picture',
        badBoard: 'Not a ClipGrid board', empty: 'Copy something and it shows up here.',
    },
    ar: {
        home: 'الرئيسية', settings: 'الإعدادات', q: 'بحث', select: 'تحديد', pickHint: 'محددة، انقر البطاقات بترتيب لصقها',
        use: 'الصق بهذا الترتيب باستخدام', cancel: 'إلغاء', paste: 'لصق', copy: 'نسخ', ocr: 'نص من الصورة', del: 'حذف',
        open: 'فتح', qr: 'رمز QR', rgb: 'RGB', hsl: 'HSL', wa: 'واتساب', call: 'اتصال', lang: 'اللغة', theme: 'المظهر',
        system: 'النظام', dark: 'داكن', light: 'فاتح', blur: 'إخفاء اللوحة عند فقدان التركيز', login: 'التشغيل عند تسجيل الدخول',
        ignore: 'التطبيقات المتجاهلة', add: 'إضافة', shots: 'إضافة لقطات الشاشة', board: 'اللوحة', exp: 'تصدير اللوحة',
        imp: 'استيراد لوحة', quit: 'إنهاء ClipGrid', keys: 'الاختصارات', kOpen: 'فتح ClipGrid', kNext: 'لصق المقطع المحدد التالي',
        restoreQ: 'تعذرت قراءة اللوحة المحفوظة. تتوفر نسخة احتياطية.', restore: 'استعادة', copied: 'تم النسخ',
        copyFailed: 'تعذر النسخ', saved: 'تم حفظ اللوحة', saveFailed: 'تعذر حفظ اللوحة', noText: 'لم يُعثر على نص', pic: 'صورة',
        badBoard: 'ليس ملف لوحة ClipGrid', empty: 'انسخ أي شيء وسيظهر هنا.',
    },
};

let init = {}, caps = {}, clips = [], shown = [], nid = 1, picking = null, nextList = [], T = L.en;
let S = {};
const h = (tag, cls, txt) => {
    const e = document.createElement(tag);
    if (cls) e.className = cls;
    if (txt != null) e.textContent = txt;
    return e;
};

// A card number (13-19 digits passing Luhn) is private: blurred, never saved or listed.
const digits = s => s.replace(/\D/g, '');
const luhn = d => [...d].reverse().reduce((s, c, i) => s + (i % 2 ? (c * 2 > 9 ? c * 2 - 9 : c * 2) : +c), 0) % 10 == 0;
const priv = c => /^[\d -]+$/.test((c.t || '').trim()) && (d => d.length > 12 && d.length < 20 && luhn(d))(digits(c.t));
const pub = () => clips.filter(c => !priv(c));
const base = p => p.split(/[\\/]/).pop();
const label = c => c.t != null ? c.t : c.img ? T.pic : c.files.map(base).join(', ');
const body = c => c.t != null ? { t: c.t } : c.img ? { img: { f: c.img.f } } : { files: c.files };
const paste = (c, stay) => c && post({ cmd: 'paste', ...body(c), stay: !!stay });
const copy = b => post({ cmd: 'copy', ...b });

function note(s) {
    const n = $('#note');
    n.textContent = s;
    n.hidden = false;
    clearTimeout(note.t);
    note.t = setTimeout(() => n.hidden = true, 2500);
}

const menu = () =>
    post({ cmd: 'menu', items: pub().slice(0, 10).map(c => ({ id: c.id, label: (l => l.length > 40 ? l.slice(0, 39) + '…' : l)(label(c).replace(/\s+/g, ' ').trim()) })) });
function changed() {
    post({ cmd: 'save', data: JSON.stringify({ clips: pub(), settings: S }) });
    menu();
}

// Adds a clip at the top.
function add(m) {
    const c = { id: 0, src: m.src || '', at: m.at || Date.now() };
    if (m.t != null) c.t = m.t;
    else if (m.img && m.img.f) c.img = { f: m.img.f };
    else if (m.files && m.files.length) c.files = m.files;
    else return;
    c.id = nid++;
    clips.unshift(c);
}

const hex = t => (t = t.slice(1), t.length == 3 ? t.replace(/./g, '$&$&') : t);
const rgb = t => [0, 2, 4].map(i => parseInt(hex(t).substr(i, 2), 16));
function hsl([r, g, b]) {
    [r, g, b] = [r / 255, g / 255, b / 255];
    const mx = Math.max(r, g, b), mn = Math.min(r, g, b), d = mx - mn, l = (mx + mn) / 2;
    let hu = !d ? 0 : mx == r ? (g - b) / d % 6 : mx == g ? (b - r) / d + 2 : (r - g) / d + 4;
    hu = Math.round(hu * 60 + 360) % 360;
    return `hsl(${hu}, ${Math.round(d ? d / (1 - Math.abs(2 * l - 1)) * 100 : 0)}%, ${Math.round(l * 100)}%)`;
}

function acts(c) {
    const t = (c.t || '').trim(), d = digits(t);
    if (c.t == null || priv(c)) return [];
    if (/^https?:\/\/\S+$/i.test(t)) return [['open', () => post({ cmd: 'open', url: t })], ['qr', () => qr(t)]];
    if (/^#([\da-f]{3}|[\da-f]{6})$/i.test(t)) {
        const v = rgb(t);
        return [['rgb', () => copy({ t: `rgb(${v.join(', ')})` })], ['hsl', () => copy({ t: hsl(v) })]];
    }
    if (/^\+?[\d\s().-]+$/.test(t) && d.length > 6 && d.length < 16)
        return [['wa', () => post({ cmd: 'open', url: 'https://wa.me/' + d })], ['call', () => post({ cmd: 'open', url: 'tel:' + t.replace(/[^\d+]/g, '') })]];
    return [];
}

function qr(u) {
    qrcode.stringToBytes = qrcode.stringToBytesFuncs['UTF-8'];
    const q = qrcode(0, 'M'), o = h('div', 'overlay');
    q.addData(u);
    q.make();
    o.innerHTML = q.createSvgTag(5, 10);
    o.append(h('p', '', u));
    o.onclick = closeMenu;
    document.body.append(o);
}

const closeMenu = () => document.querySelectorAll('.menu,.overlay').forEach(e => e.remove());

function openMenu(c, e) {
    closeMenu();
    const m = h('div', 'menu'), items = [['paste', ev => paste(c, ev.shiftKey)], ['copy', () => copy(body(c))]];
    if (c.img && caps.ocr) items.push(['ocr', () => post({ cmd: 'ocr', id: c.id, f: c.img.f, ask: true })]);
    items.push(['del', () => {
        clips = clips.filter(x => x !== c);
        if (c.img) post({ cmd: 'forget', f: c.img.f });
        render();
        changed();
    }]);
    for (const [k, f] of items) {
        const b = h('button', '', T[k]);
        b.onclick = ev => { ev.stopPropagation(); closeMenu(); f(ev); };
        m.append(b);
    }
    document.body.append(m);
    const r = m.getBoundingClientRect();
    m.style.left = Math.max(4, Math.min(e.clientX, innerWidth - r.width - 4)) + 'px';
    m.style.top = Math.max(4, Math.min(e.clientY, innerHeight - r.height - 4)) + 'px';
}

function card(c) {
    const el = h('div', 'card'), tx = h('div', 'txt'), foot = h('div', 'foot'), n = picking ? picking.indexOf(c.id) : -1;
    tx.dir = 'auto';
    if (c.img) {
        const i = h('img');
        i.src = init.imgBase + c.img.f;
        i.draggable = !!caps.drag;
        // The host starts a real file drag; the browser's own image drag would carry only a URL.
        i.ondragstart = e => { e.preventDefault(); post({ cmd: 'dragImage', f: c.img.f }); };
        tx.append(i);
    } else {
        const s = h('span', priv(c) ? 'private' : '', label(c));
        // dir=auto falls back to the page direction for text without letters, which would turn a
        // phone number round in Arabic.
        if (!/\p{L}/u.test(s.textContent)) s.dir = 'ltr';
        tx.append(s);
    }
    if (c.files) tx.title = c.files.join('\n');
    el.append(tx);
    const a = acts(c);
    if (a.length) {
        const r = h('div', 'acts');
        for (const [k, f] of a) {
            const b = h('button', 'act', T[k]);
            b.onclick = e => { e.stopPropagation(); f(); };
            r.append(b);
        }
        el.append(r);
    }
    foot.append(h('span', 'src', c.src), h('span', 'at', c.at && new Date(c.at).toLocaleTimeString(S.lang, { hour: '2-digit', minute: '2-digit' })));
    el.append(foot);
    if (n >= 0) { el.classList.add('picked'); el.append(h('b', 'num', n + 1)); }
    el.onclick = e => {
        e.stopPropagation();
        if (!picking) return openMenu(c, e);
        n < 0 ? picking.push(c.id) : picking.splice(n, 1);
        render();
    };
    return el;
}

function render() {
    const q = $('#q').value.trim().toLowerCase(), nx = (init.shortcuts || []).find(s => s.next);
    shown = clips.filter(c => !q || (label(c) + ' ' + c.src).toLowerCase().includes(q));
    $('#grid').replaceChildren(...shown.map(card));
    $('#empty').hidden = clips.length > 0;
    $('#selbar').hidden = !picking;
    $('#select').classList.toggle('on', !!picking);
    $('#pickn').textContent = picking ? picking.length : '';
    $('#use').textContent = T.use + (nx ? ' ' + init.mod + nx.label : '');
}

function view(v) {
    $('#home').hidden = v != 'home';
    $('#settings').hidden = v == 'home';
    $('#nav-home').classList.toggle('on', v == 'home');
    $('#nav-settings').classList.toggle('on', v != 'home');
}

const mq = matchMedia('(prefers-color-scheme: dark)');
function theme() {
    const dk = S.theme == 'dark' || S.theme != 'light' && mq.matches, d = document.documentElement.classList;
    d.toggle('dark', dk);
    d.toggle('light', !dk);
}
mq.onchange = theme;

function apply() {
    const d = document.documentElement;
    T = L[S.lang] || L.en;
    d.lang = S.lang;
    d.dir = S.lang == 'ar' ? 'rtl' : 'ltr';
    document.querySelectorAll('[data-l]').forEach(e => e.textContent = T[e.dataset.l]);
    document.querySelectorAll('[data-cap]').forEach(e => e.hidden = !caps[e.dataset.cap]);
    document.querySelectorAll('.seg button').forEach(b => b.classList.toggle('on', b.dataset.v == S[b.parentNode.id || 'lang']));
    ['hideOnBlur', 'login', 'shots'].forEach(k => $('#' + k).checked = S[k]);
    $('#q').placeholder = T.q;
    $('#ign').replaceChildren(...S.ignore.map(a => {
        const b = h('button', 'chip', a + ' ×');
        b.onclick = () => set('ignore', S.ignore.filter(x => x != a));
        return b;
    }));
    $('#apps').replaceChildren(...(init.apps || []).filter(a => !S.ignore.includes(a)).map(a => Object.assign(h('option'), { value: a })));
    $('#keys').replaceChildren(...(init.shortcuts || []).map(s => {
        const r = h('div');
        r.append(h('kbd', '', init.mod + s.label), ' ' + (s.next ? T.kNext : T.kOpen));
        return r;
    }));
    theme();
    render();
}

const postS = () => post({ cmd: 'settings', hideOnBlur: S.hideOnBlur, theme: S.theme, login: S.login, ignore: S.ignore, lang: S.lang, shots: S.shots });
// The host keeps none of the settings between starts, so it gets them again after each load.
function hello() {
    postS();
    if (S.shots) post({ cmd: 'screenshots', on: true });
}
function set(k, v) {
    S[k] = v;
    apply();
    postS();
    if (k == 'shots') post({ cmd: 'screenshots', on: v });
    changed();
}

function load(st) {
    clips = (st.clips || []).filter(c => c && (c.t != null || c.img || c.files));
    nid = Math.max(0, ...clips.map(c => c.id | 0)) + 1;
    clips.forEach(c => { c.id = c.id || nid++; c.src = c.src || ''; });
    S = { lang: /^ar/i.test(init.locale || '') ? 'ar' : 'en', theme: 'system', hideOnBlur: true, login: false, ignore: [], shots: false, ...st.settings };
}

const on = {
    init(m) {
        init = m;
        caps = m.caps || {};
        let st = {};
        try { st = JSON.parse(m.state || '{}') || {}; } catch { /* the host checks the file; start empty */ }
        load(st);
        $('#restore').hidden = !!m.state || !m.backup;
        apply();
        view('home');
        hello();
        // No save here: an empty board written now would replace the backup on the next start.
        menu();
    },
    show(m) {
        closeMenu();
        view(m.view || 'home');
        $('#q').value = '';
        render();
        $('#q').focus();
    },
    clip(m) { add(m); render(); changed(); },
    copyFailed() { note(T.copyFailed); },
    ocr(m) {
        if (!(m.text || '').trim()) return note(T.noText);
        add({ t: m.text.trim(), src: T.ocr });
        render();
        changed();
    },
    board(m) {
        if (!m.data || !Array.isArray(m.data.clips)) return note(T.badBoard);
        m.data.clips.slice().reverse().forEach(c => c && add(c));
        render();
        changed();
    },
    boardSaved() { note(T.saved); },
    saveFailed() { note(T.saveFailed); },
    hotkey(m) {
        if (!(init.shortcuts || []).some(s => s.id == m.id && s.next)) return;
        let c;
        while (!c && nextList.length) { const id = nextList.shift(); c = clips.find(x => x.id == id); }
        c ? paste(c, false) : post({ cmd: 'beep' });
    },
    menu(m) { paste(clips.find(x => x.id == m.id), false); },
};
W && W.addEventListener('message', e => {
    const m = JSON.parse(e.data);
    on[m.type] && on[m.type](m);
});

document.addEventListener('click', closeMenu);
document.addEventListener('keydown', e => {
    const tg = e.target, q = $('#q');
    if (e.key == 'Escape') {
        e.preventDefault();
        if ($('.menu,.overlay')) closeMenu();
        else post({ cmd: 'hide' });
        return;
    }
    if ($('#home').hidden || tg.tagName == 'INPUT' && tg != q) return;
    if (e.key == 'Enter' && tg.tagName != 'BUTTON') { e.preventDefault(); paste(shown[0], e.shiftKey); }
    else if (e.ctrlKey && !e.altKey && /^Digit[1-9]$/.test(e.code)) { e.preventDefault(); paste(shown[e.code[5] - 1], e.shiftKey); }
    else if (e.key.length == 1 && !e.ctrlKey && !e.altKey && tg != q) q.focus();
});
$('#q').oninput = () => { view('home'); render(); };
$('#nav-home').onclick = () => view('home');
$('#nav-settings').onclick = () => view('settings');
$('#select').onclick = () => { picking = picking ? null : []; closeMenu(); render(); };
$('#use').onclick = () => { nextList = picking; picking = null; render(); };
$('#cancel').onclick = () => { picking = null; render(); };
$('#restoreYes').onclick = () => {
    try { load(JSON.parse(init.backup)); } catch { return; }
    $('#restore').hidden = true;
    apply();
    hello();
    changed();
};
$('#restoreNo').onclick = () => $('#restore').hidden = true;
document.querySelectorAll('.seg button').forEach(b => b.onclick = () => set(b.parentNode.id || 'lang', b.dataset.v));
['hideOnBlur', 'login', 'shots'].forEach(k => $('#' + k).onchange = e => set(k, e.target.checked));
const addApp = () => {
    const v = $('#app').value.trim();
    $('#app').value = '';
    if (v && !S.ignore.includes(v)) set('ignore', [...S.ignore, v]);
};
$('#addApp').onclick = addApp;
$('#app').onkeydown = e => e.key == 'Enter' && addApp();
$('#exp').onclick = () => post({ cmd: 'exportBoard', data: { clips: pub() }, file: 'Board.clipgrid' });
$('#imp').onclick = () => post({ cmd: 'importBoard' });
$('#quit').onclick = () => post({ cmd: 'quit' });
load({});
apply();
view('home');
post({ cmd: 'ready' });
