// Dubblettkoll: sidan. Talar med Fonster bara genom meddelanden (window.chrome.webview).
'use strict';

const Golv = 0.70;          // Motor.Golv
const filer = new Map();    // id -> film
const parLista = new Map(); // "a-b" -> par
let utgava = {}, bildNr = 0, bildId = -1;

const $ = id => document.getElementById(id);

function skicka(m) { window.chrome.webview.postMessage(JSON.stringify(m)); }

function storlek(b) {
  if (b == null) return '';
  const e = ['B', 'kB', 'MB', 'GB', 'TB'];
  let i = 0;
  while (b >= 1024 && i < e.length - 1) { b /= 1024; i++; }
  return (i ? b.toFixed(1) : b) + ' ' + e[i];
}

function tid(s) {
  if (s == null || s < 0) return '';
  const m = Math.floor(s / 60), r = s - m * 60;
  return m + ':' + (r < 10 ? '0' : '') + r.toFixed(r % 1 ? 1 : 0);
}

const tal = (x, d = 2) => x == null ? '' : Number(x).toFixed(d);
const namn = id => filer.has(id) ? filer.get(id).namn : '#' + id;

function el(tag, text, klass) {
  const e = document.createElement(tag);
  if (text != null) e.textContent = text;
  if (klass) e.className = klass;
  return e;
}

function knapp(text, gor) { const b = el('button', text); b.addEventListener('click', gor); return b; }

function visaVy(skan) {
  $('mappvy').classList.toggle('dold', skan);
  $('skanvy').classList.toggle('dold', !skan);
}

function meddela(text) { $('meddelande').textContent = text || ''; }

// ---------- mappen ----------

function mapp(m) {
  utgava = m;
  $('namn').textContent = m.namn;
  $('marke').textContent = m.marke;
  $('version').textContent = m.version;
  $('utv').textContent = m.utv;
  $('anv').textContent = m.anv;
  $('mapp').textContent = m.mapp;
  $('kalla').textContent = { arg: 'från argumentet', exe: 'programmets mapp', vald: 'vald' }[m.kalla] || m.kalla;
  $('nymapp').value = m.mapp;
  for (const t of ['filmer', 'ljudfiler', 'bilder', 'dokument']) { $('n-' + t).textContent = '…'; $('b-' + t).textContent = ''; }
  meddela('');
  visaVy(false);
}

function raknat(m) {
  if (m.mapp !== $('mapp').textContent) return;
  const bytes = { filmer: m.filmbytes, ljudfiler: m.ljudbytes, bilder: m.bildbytes, dokument: m.dokbytes };
  for (const t in bytes) { $('n-' + t).textContent = m[t]; $('b-' + t).textContent = storlek(bytes[t]); }
}

// ---------- sökningen ----------

function start(m) {
  if (m.namn) { utgava = m; $('namn').textContent = m.namn; }
  filer.clear(); parLista.clear();
  $('filer').tBodies[0].textContent = '';
  $('par').tBodies[0].textContent = '';
  $('bildvy').classList.add('dold');
  $('stapel').firstChild.style.width = '0';
  $('status').textContent = 'Söker i ' + m.mapp + '…';
  $('stoppa').disabled = false;
  meddela('');
  visaVy(true);
}

const Faser = ['väntar', 'läst', 'klar'];
const Steg = { snabb: 'läser', text: 'läser texten', bild: 'bildavtryck', ljud: 'ljudavtryck', sha: 'SHA-256', jamfor: 'jämför', klar: 'klar' };

function innehall(f) {
  const d = [];
  if (f.video) d.push(f.video.kodek + ' ' + f.video.w + '×' + f.video.h + (f.video.fps ? ' ' + tal(f.video.fps, 2) + ' fps' : ''));
  if (f.ljud) d.push(f.ljud.kodek + ' ' + f.ljud.hz + ' Hz ' + (f.ljud.kanaler || '') + (f.ljud.tyst ? ' (tyst)' : ''));
  if (f.dok) d.push(f.dok.ord + ' ord' + (f.dok.sidor ? ', ' + f.dok.sidor + ' ' + (f.dok.enhet || '') : ''));
  return d.join(' · ');
}

function film(f) {
  const gammal = filer.get(f.id);
  if (gammal && !f.tumme) f.tumme = gammal.tumme;
  filer.set(f.id, f);
  let rad = document.querySelector('#filer tr[data-id="' + f.id + '"]');
  if (!rad) { rad = el('tr'); rad.dataset.id = f.id; $('filer').tBodies[0].appendChild(rad); }
  rad.textContent = '';
  const tumme = el('td');
  if (f.tumme) { const i = el('img'); i.src = f.tumme; tumme.appendChild(i); }
  rad.appendChild(tumme);
  const n = el('td', f.namn);
  n.title = f.vag;
  if (f.dok && f.dok.forhand) n.appendChild(el('div', f.dok.forhand, 'forhand dov'));
  rad.appendChild(n);
  rad.appendChild(el('td', { film: 'film', ljud: 'ljud', bild: 'bild', dok: 'dokument' }[f.typ] || f.typ));
  rad.appendChild(el('td', storlek(f.storlek)));
  rad.appendChild(el('td', f.typ === 'film' || f.typ === 'ljud' ? tid(f.langd) : ''));
  rad.appendChild(el('td', innehall(f)));
  const st = el('td', Faser[f.fas] || '');
  st.className = 'status';
  for (const fel of [f.fel, f.djupfel, f.dok && f.dok.fel]) if (fel) st.appendChild(el('div', fel, 'fel'));
  rad.appendChild(st);
  const ref = el('td');
  if (f.typ === 'film' && f.video && !f.fel) {
    ref.appendChild(el('span', tid(f.ref) + (f.refManuell ? ' (manuell)' : '') + (f.refEnfargad ? ' enfärgad' : '') + ' '));
    const t = el('input'); t.type = 'number'; t.min = 0; t.step = 0.5; t.value = f.ref > 0 ? f.ref : 0;
    ref.appendChild(t);
    ref.appendChild(knapp('Sätt', () => skicka({ typ: 'ref', id: f.id, t: Number(t.value) })));
    ref.appendChild(knapp('Auto', () => skicka({ typ: 'ref', id: f.id, t: null })));
  }
  rad.appendChild(ref);
  const g = el('td');
  g.appendChild(knapp('Visa i mappen', () => skicka({ typ: 'visa', id: f.id })));
  if (f.video) g.appendChild(knapp('Bild', () => oppnaBild(f.id)));
  rad.appendChild(g);
}

function arbete(m) {
  const f = filer.get(m.id);
  const c = document.querySelector('#filer tr[data-id="' + m.id + '"] td.status');
  if (!f || !c) return;
  c.firstChild.textContent = m.steg === 'klar' ? Faser[f.fas] || '' : (Steg[m.steg] || m.steg) + ' ' + Math.round(m.andel * 100) + ' %';
}

// Par.Intressant: samma regel som i Json.cs, med Motor.Golv.
function intressant(p) {
  return p.identisk || p.bild >= Golv || p.vy >= Golv || (p.insp && p.insp.status != null) || !!p.ljud || !!p.text || !!p.ifilm;
}

const Insp = { hel: 'hela inspelningen', del: 'en del av inspelningen', overlapp: 'överlappar', oklar: 'oklar (stillastående)', olika: 'olika inspelningar' };

function parCeller(p) {
  const c = [namn(p.a), namn(p.b), p.identisk ? 'ja' : '', p.bild >= 0 ? tal(p.bild) : '', p.vy >= 0 ? tal(p.vy) : ''];
  c.push(p.insp && p.insp.status ? Insp[p.insp.status] + ' (överlapp ' + tal(p.insp.overlapp, 0) + ' s, offset ' + tal(p.insp.off, 0) +
    ' s, mönster ' + tal(p.insp.monster) + ', utseende ' + tal(p.insp.utseende) + ')' : '');
  c.push(p.ljud ? tal(p.ljud.sim) + ' (offset ' + tal(p.ljud.off) + ' s, överlapp ' + tal(p.ljud.overlapp, 1) + ' s, ' + tal(p.ljud.db, 1) + ' dB)' : '');
  c.push(p.text ? tal(p.text.sim) + ' (ingår ' + tal(p.text.inn) + (p.text.mindre >= 0 ? ', mindre: ' + namn(p.text.mindre) : '') + ')' : '');
  c.push(p.ifilm ? tal(p.ifilm.r) + ' vid ' + tid(p.ifilm.t) + (p.ifilm.unik ? ', unik' : ', inte unik') : '');
  return c;
}

function visaPar(p) {
  const nyckel = p.a + '-' + p.b;
  let rad = document.querySelector('#par tr[data-nyckel="' + nyckel + '"]');
  if (!intressant(p)) { parLista.delete(nyckel); if (rad) rad.remove(); return; }
  parLista.set(nyckel, p);
  if (!rad) { rad = el('tr'); rad.dataset.nyckel = nyckel; $('par').tBodies[0].appendChild(rad); }
  rad.textContent = '';
  for (const c of parCeller(p)) rad.appendChild(el('td', c));
}

function framsteg(m) {
  $('stapel').firstChild.style.width = Math.round(m.andel * 100) + '%';
  const fas = { lista: 'listar filerna', bild: 'läser filerna', djup: 'avtryck och jämförelser', ref: 'nya referensbilder' }[m.fas] || m.fas;
  $('status').textContent = fas + ': ' + m.klara + ' av ' + m.totalt + ' (' + Math.round(m.andel * 100) + ' %)';
}

function klar(m) {
  $('status').textContent = (m.stoppad ? 'Stoppad' : 'Klar') + ': ' + filer.size + ' filer, ' + parLista.size + ' par';
  if (!m.stoppad) $('stapel').firstChild.style.width = '100%';
  $('stoppa').disabled = true;
}

// ---------- bilden ----------

function oppnaBild(id) {
  bildId = id;
  $('bildnamn').textContent = namn(id);
  $('bildvy').classList.remove('dold');
  $('bildvy').scrollIntoView();
  hamtaBild();
}

function hamtaBild() {
  $('bildruta').removeAttribute('src');
  skicka({ typ: 'bild', id: bildId, t: Number($('bildtid').value), w: 960, h: 540, nr: ++bildNr });
}

function bild(m) {
  if (m.nr !== bildNr) return;
  if (m.data) $('bildruta').src = m.data; else meddela('Bilden gick inte att ta fram.');
}

// ---------- spara ----------

const Rubriker = ['A', 'B', 'Identisk', 'Bild', 'Vy', 'Inspelning', 'Ljud', 'Text', 'Stillbild ur film'];

function csvFalt(s) { s = String(s); return /[";\n]/.test(s) ? '"' + s.replace(/"/g, '""') + '"' : s; }

function sparaCsv() {
  const rader = [Rubriker].concat([...parLista.values()].map(p => {
    const c = parCeller(p);
    c[0] = filer.has(p.a) ? filer.get(p.a).rel : c[0];
    c[1] = filer.has(p.b) ? filer.get(p.b).rel : c[1];
    return c;
  }));
  skicka({ typ: 'spara', format: 'csv', namn: 'Dubblettkoll.csv', innehall: '\ufeff' + rader.map(r => r.map(csvFalt).join(';')).join('\r\n') + '\r\n' });
}

function esc(s) { return String(s).replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' })[c]); }

function sparaHtml() {
  const rad = c => '<tr>' + c.map(x => '<td>' + esc(x) + '</td>').join('') + '</tr>';
  const html = '<!doctype html><html lang="sv"><head><meta charset="utf-8"><title>' + esc(utgava.namn || 'Dubblettkoll') + '</title>' +
    '<style>body{font:14px sans-serif}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:3px 6px;text-align:left}</style></head><body>' +
    '<h1>' + esc(utgava.namn || 'Dubblettkoll') + '</h1><p>' + esc($('mapp').textContent) + '<br>' + filer.size + ' filer, ' + parLista.size + ' par</p>' +
    '<table><tr>' + Rubriker.map(r => '<th>' + esc(r) + '</th>').join('') + '</tr>' +
    [...parLista.values()].map(p => rad(parCeller(p))).join('') + '</table>' +
    '<p>' + esc((utgava.namn || 'Dubblettkoll') + ' ' + (utgava.version || '') + ', ' + (utgava.rapportfot || '')) + '</p></body></html>';
  skicka({ typ: 'spara', format: 'html', namn: 'Dubblettkoll.html', innehall: html });
}

// ---------- meddelanden från programmet ----------

const Hanterare = {
  mapp, raknat, start, arbete, framsteg, klar, bild,
  film: m => film(m.film),
  par: m => m.par.forEach(visaPar),
  fel: m => meddela(m.text),
  mappfel: m => meddela(m.text),
  sparad: m => meddela('Sparad: ' + m.fil)
};

window.chrome.webview.addEventListener('message', e => {
  const m = e.data;
  if (m && Hanterare[m.typ]) Hanterare[m.typ](m);
});

// ---------- knapparna ----------

$('sattmapp').addEventListener('click', () => skicka({ typ: 'sattmapp', mapp: $('nymapp').value }));
$('nymapp').addEventListener('keydown', e => { if (e.key === 'Enter') skicka({ typ: 'sattmapp', mapp: $('nymapp').value }); });
$('bytmapp').addEventListener('click', () => skicka({ typ: 'bytmapp' }));
$('starta').addEventListener('click', () => {
  const m = { typ: 'starta', mapp: $('mapp').textContent, lage: $('lage').value, varde: Number($('varde').value) };
  for (const k of ['filmer', 'ljudfiler', 'bilder', 'dokument', 'bild', 'ljud', 'text']) m[k] = $(k).checked;
  skicka(m);
});
$('stoppa').addEventListener('click', () => skicka({ typ: 'stoppa' }));
$('ny').addEventListener('click', () => skicka({ typ: 'ny' }));
$('refalla').addEventListener('click', () => skicka({ typ: 'refalla', lage: $('allalage').value, varde: Number($('allavarde').value) }));
$('sparacsv').addEventListener('click', sparaCsv);
$('sparahtml').addEventListener('click', sparaHtml);
$('visabild').addEventListener('click', hamtaBild);
$('stangbild').addEventListener('click', () => $('bildvy').classList.add('dold'));

skicka({ typ: 'redo' });
