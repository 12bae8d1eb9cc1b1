// The main page in its plainest form: one control per command, and a log of replies and events.
// Token of a StringTable name (lower case + the bits of its upper-case letters); ek and Fo are JSON
// names in the table, not tokens.
const t = n => ({ek: 'janela', Fo: 'redes'})[n] || n.toLowerCase() + [...n].reduce((s, c, i) => s + (c >= 'A' && c <= 'Z' ? 1 << i : 0), 0);
const w = chrome.webview, $ = id => document.getElementById(id), espera = {};
let n = 0, contas = [], ativa = null;
// Data with StringTable names as keys → the same data with tokens as keys.
const k = o => Object.fromEntries(Object.entries(o).map(([a, v]) => [t(a), v]));
const area = () => $('areas').value === '' ? undefined : +$('areas').value;
const el = (tag, texto, clique) => { const e = document.createElement(tag); e.textContent = texto; if (clique) e.onclick = clique; return e; };

function send(c, d, f) {
  espera[++n] = f;
  const m = {[t('Gq')]: n, [t('Cc')]: t(c)};
  if (d) m[t('GR')] = d;
  w.postMessage(m);
}

function log(s, classe) {
  const p = el('div', s);
  p.className = classe || '';
  $('log').prepend(p);
}

function inicio(r) {
  ativa = r.contaAtiva;
  $('ver').textContent = r.versao + ' ' + r.versaoCliente;
  $('max').textContent = r.maximizada ? '[=]' : '[ ]';
  renderConfig(r.config); renderContas(r.contas); renderAreas(r.areas); renderRedes(r.redes); renderAbas(r.abas);
}

function renderContas(l) {
  contas = l || [];
  $('contas').replaceChildren(...contas.map(c => {
    const li = el('li', `${c.id === ativa ? '* ' : ''}${c.nome} (${c.login}) ${c.apelido ?? ''} ${c.nivel} ${c.sessao ?? ''}`);
    li.append(el('button', 'Choose', () => send('gC', k({Gq: c.id}), r => { ativa = r.conta.id; detalhe(r.conta); })),
      el('button', 'Remove', () => send('ga', k({Gq: c.id}), inicio)));
    return li;
  }));
  const a = contas.find(c => c.id === ativa);
  $('conta').textContent = a ? JSON.stringify(a) : '';
}

function detalhe(c) {
  const i = contas.findIndex(x => x.id === c.id);
  if (i < 0) contas.push(c); else contas[i] = c;
  renderContas(contas);
}

function renderAreas(l) {
  const v = $('areas').value;
  $('areas').replaceChildren(...(l || []).map(a => {
    const o = el('option', `${a.nome} ${a.estadoConhecido ? (a.online ? 'on' : 'off') : '?'} ${a.jogadores}`);
    o.value = a.id;
    return o;
  }));
  if (v) $('areas').value = v;
}

function renderRedes(r) {
  const chaves = ['FU', 'Fu', 'Fv', 'FW', 'Fw', 'FV', 'FX', 'FY', 'Fx', 'Fy'].map(t).concat(Object.keys(r || {}));
  $('links').replaceChildren(...chaves.map(x => el('option', x)));
}

function renderAbas(a) {
  $('abas').replaceChildren(...(a.abas || []).map(s => {
    const li = el('li', `${s.id === a.abaAtiva ? '* ' : ''}${s.numero} ${s.titulo} ${s.conta} ${s.servidor ?? ''} ${s.estado} ${s.msg ?? ''} ${s.acaoErro ?? ''}`);
    for (const [c, r] of [['gF', 'Switch'], ['gc', 'Close'], ['gf', 'Reconnect'], ['gB', 'Reopen']])
      li.append(el('button', r, () => send(c, k({Gq: s.id}))));
    return li;
  }));
}

function renderConfig(c) {
  for (const e of document.querySelectorAll('[data-k]')) {
    const v = c[e.dataset.k];
    if (e.type === 'checkbox') e.checked = v; else e.value = Array.isArray(v) ? v.join(',') : v;
  }
}

function lerConfig() {
  const c = {};
  for (const e of document.querySelectorAll('[data-k]')) {
    const chave = e.dataset.k;
    c[chave] = e.type === 'checkbox' ? e.checked
      : chave === 'tabelas' ? e.value.split(/[ ,]+/).filter(Boolean).map(Number)
      : e.type === 'number' || e.dataset.n ? +e.value : e.value;
  }
  return c;
}

const progresso = v => { if (v != null) $('prog').value = v; };
const eventos = {
  [t('Bi')]: renderAbas, [t('Fj')]: renderContas, [t('Gn')]: renderAreas, [t('Gl')]: detalhe,
  [t('Fo')]: renderRedes, [t('FB')]: renderConfig,
  [t('FF')]: d => { $('abertas').textContent = d.abertas; $('sair').hidden = false; },
  [t('fI')]: d => progresso(d.fracao), [t('BM')]: d => progresso(d.progresso),
  [t('ek')]: d => $('max').textContent = d.maximizada ? '[=]' : '[ ]',
};

w.addEventListener('message', e => {
  const m = e.data;
  if (m.tipo === t('FJ')) {
    log(JSON.stringify(m), m.ok ? '' : 'erro');
    const f = espera[m.id];
    delete espera[m.id];
    if (m.ok && f && m.resultado) f(m.resultado);
  } else if (m.tipo === t('Fi')) {
    log(m.evento + ' ' + JSON.stringify(m.dados), m.evento === t('gW') ? 'erro' : '');
    eventos[m.evento]?.(m.dados);
  }
});

// Plain buttons: data-c is the command, data-s the value sent in Cc, data-f a flag sent as true.
document.addEventListener('click', e => {
  const b = e.target.closest('button');
  if (b && b.closest('#sair')) $('sair').hidden = true;
  if (b?.dataset.c) send(b.dataset.c, b.dataset.s ? k({Cc: t(b.dataset.s)}) : b.dataset.f ? k({[b.dataset.f]: true}) : undefined);
});
// Dragging the top bar moves the window; the edge handles resize it (n s w e, and corner tokens).
document.addEventListener('mousedown', e => {
  if (e.button) return;
  if (e.target === $('bar') || e.target === $('ver')) send('ek', k({Cc: t('fE')}));
  const d = e.target.dataset.d;
  if (d) send('ek', k({Cc: t('fe'), gt: d.length > 1 ? t(d) : d}));
});
$('entrar').onclick = () => send('fW', k({gh: $('login').value, gI: $('senha').value, gi: $('lembrar').checked}),
  r => { ativa = r.conta.id; renderContas(r.contas); $('senha').value = ''; });
$('jogar').onclick = () => send('gE', k({du: area()}));
$('sortear').onclick = () => send('ge', k({du: area(), gL: $('menino').checked}), r => $('nome').value = r.texto ?? '');
$('criar').onclick = () => send('gd', k({gm: $('nome').value, gL: $('menino').checked, du: area()}), r => detalhe(r.conta));
$('aplicar').onclick = () => send('gG', lerConfig(), renderConfig);
$('padrao').onclick = () => send('gg', undefined, renderConfig);
$('abrir').onclick = () => send('gH', k({gQ: $('links').value, du: area()}));
const modal = ativo => {
  const r = $('modal').getBoundingClientRect();
  send('gb', k(ativo ? {gq: true, gr: k({ey: r.x, gS: r.y, gs: r.width, gT: r.height})} : {gq: false}));
};
$('modalAbrir').onclick = () => { $('modal').hidden = false; modal(true); };
$('modalFechar').onclick = () => { $('modal').hidden = true; modal(false); };
$('capturar').onclick = () => send('gb', k({gq: true, gR: true}), r => $('foto').src = r.imagem);
send('GZ', undefined, inicio);
