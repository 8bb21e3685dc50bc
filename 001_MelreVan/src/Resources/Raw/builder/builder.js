// The robot builder's scene: a top view of the 25 × 25-stud board (x and z from -12 to 12) that
// draws the parts BuilderView loads and turns pointer and keys into the messages BuilderPage
// handles.
'use strict';

const send = m => window.HybridWebView.SendRawMessage(JSON.stringify(m));

const cv = document.getElementById('board');
const g = cv.getContext('2d');
let defs = {}, parts = [], selected = null, target = null;
let tool = { mode: 'select', key: null, color: null, rot: 0 };
let hover = null;   // the stud under the pointer
let drag = null;    // {part, from, to} while a part is dragged

// ---- Geometry ----
// The board fills the shorter side of the canvas, centred; s is one stud in CSS pixels.
const view = () => {
  const s = Math.min(cv.clientWidth, cv.clientHeight) / 25;
  return { s, ox: (cv.clientWidth - 25 * s) / 2, oy: (cv.clientHeight - 25 * s) / 2 };
};
const studAt = e => {
  const { s, ox, oy } = view(), r = cv.getBoundingClientRect();
  return { x: Math.floor((e.clientX - r.left - ox) / s) - 12, z: Math.floor((e.clientY - r.top - oy) / s) - 12 };
};
const onBoard = t => t.x >= -12 && t.x <= 12 && t.z >= -12 && t.z <= 12;

// Whether the stud (x, z) lies under a solid cell of part p (PlacedPart.Covers).
function covers(p, x, z) {
  const d = defs[p.key], rot = ((p.rot % 4) + 4) % 4;
  const sx = rot % 2 ? d.d : d.w, sz = rot % 2 ? d.w : d.d;
  if (x < p.x || x >= p.x + sx || z < p.z || z >= p.z + sz) return false;
  let dx = x - (p.x + (sx - 1) / 2), dz = z - (p.z + (sz - 1) / 2);
  for (let i = 0; i < rot; i++) [dx, dz] = [-dz, dx];
  const cx = Math.round(dx + (d.w - 1) / 2), cz = Math.round(dz + (d.d - 1) / 2);
  if (d.kind === 'Frame') return cx === 0 || cz === 0 || cx === d.w - 1 || cz === d.d - 1;
  return !d.shape || (d.shape.split('/')[cz] || '')[cx] === '#';
}
const connector = p => defs[p.key].kind === 'Pin' || defs[p.key].kind === 'Axle';
// Lower parts first, so higher ones are drawn over them; pins and axles sit in holes, seen last.
const drawOrder = () => parts.filter(p => defs[p.key]).sort((a, b) =>
  connector(a) - connector(b) || a.y - b.y || (a.y + defs[a.key].h) - (b.y + defs[b.key].h));
const partAt = t => drawOrder().reverse().find(p => covers(p, t.x, t.z)) || null;

// ---- Drawing ----
function cells(p, fill, stroke, alpha) {
  const { s, ox, oy } = view(), d = defs[p.key];
  g.globalAlpha = alpha;
  for (let x = p.x; x < p.x + Math.max(d.w, d.d); x++)
    for (let z = p.z; z < p.z + Math.max(d.w, d.d); z++) {
      if (!covers(p, x, z)) continue;
      const px = ox + (x + 12) * s, pz = oy + (z + 12) * s;
      g.fillStyle = fill;
      if (connector(p)) { g.beginPath(); g.arc(px + s / 2, pz + s / 2, s * 0.35, 0, 7); g.fill(); }
      else { g.fillRect(px, pz, s, s); g.strokeStyle = 'rgba(0,0,0,.25)'; g.lineWidth = 1; g.strokeRect(px + .5, pz + .5, s - 1, s - 1); }
      // The outline runs along the sides that border no other cell of the part.
      if (!stroke) continue;
      g.strokeStyle = stroke; g.lineWidth = 3; g.beginPath();
      for (const [nx, nz, ax, az, bx, bz] of [[0, -1, 0, 0, 1, 0], [0, 1, 0, 1, 1, 1], [-1, 0, 0, 0, 0, 1], [1, 0, 1, 0, 1, 1]])
        if (!covers(p, x + nx, z + nz)) { g.moveTo(px + ax * s, pz + az * s); g.lineTo(px + bx * s, pz + bz * s); }
      g.stroke();
    }
  g.globalAlpha = 1;
}

function draw() {
  const dpr = window.devicePixelRatio || 1;
  cv.width = cv.clientWidth * dpr; cv.height = cv.clientHeight * dpr;
  g.setTransform(dpr, 0, 0, dpr, 0, 0);
  const { s, ox, oy } = view();
  g.fillStyle = '#4B9F4A';
  g.fillRect(ox, oy, 25 * s, 25 * s);
  g.fillStyle = 'rgba(255,255,255,.18)';
  for (let i = 0; i < 25; i++)
    for (let j = 0; j < 25; j++) { g.beginPath(); g.arc(ox + (i + .5) * s, oy + (j + .5) * s, s * 0.3, 0, 7); g.fill(); }

  for (const p of drawOrder()) {
    const moved = drag && drag.part.id === p.id;
    cells(p, p.color || defs[p.key].color, p.id === selected && !moved ? '#FF6D00' : null, moved ? 0.35 : 1);
    if (p.port && !connector(p)) {
      const d = defs[p.key], r = ((p.rot % 4) + 4) % 4;
      g.fillStyle = '#1B2A34'; g.font = `bold ${s * 0.9}px sans-serif`; g.textAlign = 'center'; g.textBaseline = 'middle';
      g.fillText(p.port, ox + (p.x + 12 + (r % 2 ? d.d : d.w) / 2) * s, oy + (p.z + 12 + (r % 2 ? d.w : d.d) / 2) * s);
    }
  }
  if (drag) cells({ ...drag.part, x: drag.part.x + drag.to.x - drag.from.x, z: drag.part.z + drag.to.z - drag.from.z },
    drag.part.color || defs[drag.part.key].color, '#FF6D00', 0.8);
  // The guide's target part: a ghost with a dashed outline.
  if (target && defs[target.key]) { g.setLineDash([4, 3]); cells(target, target.color || defs[target.key].color, '#FFFFFF', 0.45); g.setLineDash([]); }
  // The part in hand, at the stud under the pointer.
  if (tool.mode === 'place' && defs[tool.key] && hover && onBoard(hover)) {
    const d = defs[tool.key];
    cells({ key: tool.key, x: hover.x, z: hover.z, rot: tool.rot }, d.colorable ? tool.color : d.color, null, 0.6);
  }
}

// ---- Pointer and keys ----
cv.addEventListener('contextmenu', e => e.preventDefault());
cv.addEventListener('pointerdown', e => {
  cv.focus();
  if (e.button === 2) { send({ type: 'escape' }); return; }
  const t = studAt(e), p = onBoard(t) ? partAt(t) : null;
  if (tool.mode === 'select' && p) { drag = { part: p, from: t, to: t }; cv.setPointerCapture(e.pointerId); return; }
  if (!onBoard(t)) { if (tool.mode === 'place') send({ type: 'outside' }); return; }
  if (tool.mode === 'place') send(e.shiftKey && p ? { type: 'pickFromPlace', id: p.id } : { type: 'place', key: tool.key, x: t.x, z: t.z, rot: tool.rot });
  else if (tool.mode === 'select') send({ type: 'pick', id: null });
  else if (tool.mode === 'gear') send({ type: 'gearOn', id: p && p.id });
  else if (p) send({ type: tool.mode === 'delete' ? 'remove' : 'paint', id: p.id });
});
cv.addEventListener('pointermove', e => {
  hover = studAt(e);
  if (drag) drag.to = hover;
  draw();
});
cv.addEventListener('pointerup', () => {
  if (!drag) return;
  const { part, from, to } = drag;
  drag = null;
  // A drag that ends off the board throws the part away; one that never left its stud picks it.
  if (!onBoard(to)) send({ type: 'trash', id: part.id });
  else if (to.x !== from.x || to.z !== from.z) send({ type: 'move', id: part.id, dx: to.x - from.x, dz: to.z - from.z });
  else send({ type: 'pick', id: part.id });
  draw();
});
cv.addEventListener('pointerleave', () => { hover = null; draw(); });

document.addEventListener('keydown', e => {
  const k = e.key.toLowerCase();
  if (k === 'r' && !e.ctrlKey) {
    // In place mode the scene owns the rotation and tells the page; otherwise the selected part turns.
    if (tool.mode === 'place') { tool.rot = (tool.rot + 1) % 4; send({ type: 'rotated', rot: tool.rot }); draw(); }
    else send({ type: 'rotate' });
  }
  else if (e.ctrlKey && (k === 'y' || (k === 'z' && e.shiftKey))) send({ type: 'redo' });
  else if (e.ctrlKey && k === 'z') send({ type: 'undo' });
  else if (k === 'escape') send({ type: 'escape' });
  else if (k === 'tab') { e.preventDefault(); send({ type: 'cycle', dir: e.shiftKey ? -1 : 1 }); }
});

// ---- Commands from the app ----
const commands = {
  catalog: m => { defs = m.defs || {}; },
  load: m => { parts = m.parts || []; selected = m.selected ?? null; },
  tool: m => { tool = { mode: m.mode || 'select', key: m.key, color: m.color, rot: m.rot || 0 }; },
  target: m => { target = m.part || null; },
  resetView: () => {},
};
window.addEventListener('HybridWebViewMessageReceived', e => {
  const m = JSON.parse(e.detail.message);
  if (commands[m.cmd]) { commands[m.cmd](m); draw(); }
});
window.addEventListener('resize', draw);

draw();
send({ type: 'ready' });
