import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { open } from './page.mjs';

const defs = {
  b2x4: { w: 2, d: 4, h: 3, kind: 'Brick', color: '#0055BF', shape: null, look: null, colorable: true, paintable: true, len: 0 },
  f3x3: { w: 3, d: 3, h: 3, kind: 'Frame', color: '#D0368F', shape: null, look: null, colorable: false, paintable: false, len: 0 },
};
const parts = [
  { id: 1, key: 'b2x4', x: 0, y: 0, z: 0, rot: 1, color: '#C91A09', wheel: false, wheelSize: 56, port: null },
  { id: 2, key: 'f3x3', x: -6, y: 0, z: -6, rot: 0, color: '#D0368F', wheel: false, wheelSize: 56, port: null },
];

let p;
// Where stud (x, z) is on the page: the board fills the canvas's shorter side, centred.
const at = async (x, z, f = 0.5) => {
  const { w, h } = await p.page.evaluate(() => ({ w: innerWidth, h: innerHeight }));
  const s = Math.min(w, h) / 25;
  return [(w - 25 * s) / 2 + (x + 12 + f) * s, (h - 25 * s) / 2 + (z + 12 + f) * s];
};
const pixel = async (x, z) => {
  const [px, py] = await at(x, z, 0.15);
  return p.page.evaluate(([px, py]) => {
    const c = document.querySelector('canvas'), k = c.width / c.clientWidth;
    const [r, g, b] = c.getContext('2d').getImageData(px * k, py * k, 1, 1).data;
    return '#' + [r, g, b].map(v => v.toString(16).padStart(2, '0')).join('').toUpperCase();
  }, [px, py]);
};
const click = async (x, z) => p.page.mouse.click(...await at(x, z));

before(async () => {
  p = await open('builder/index.html');
  await p.next('ready');
  await p.cmd({ cmd: 'catalog', defs });
  await p.cmd({ cmd: 'load', parts, selected: null });
});
after(() => p.close());

test('after catalog and load the parts are drawn in their footprints and colours', async () => {
  // The 2×4 brick turned a quarter spans 4 studs in x and 2 in z; the frame is hollow.
  assert.equal(await pixel(3, 1), '#C91A09');
  assert.notEqual(await pixel(0, 2), '#C91A09');
  assert.equal(await pixel(-6, -6), '#D0368F');
  assert.notEqual(await pixel(-5, -5), '#D0368F');
});

test('a click with the place tool sends place with the clicked stud', async () => {
  await p.cmd({ cmd: 'tool', mode: 'place', key: 'b2x4', color: '#F2CD37', rot: 1 });
  await click(5, -3);
  assert.deepEqual(await p.next('place'), { type: 'place', key: 'b2x4', x: 5, z: -3, rot: 1 });
});

test('with the select tool a click on a part picks it and a drag moves it by whole studs', async () => {
  await p.cmd({ cmd: 'tool', mode: 'select', key: null, color: '#F2CD37', rot: 0 });
  await click(2, 1);
  assert.deepEqual(await p.next('pick'), { type: 'pick', id: 1 });
  await p.page.mouse.move(...await at(1, 0));
  await p.page.mouse.down();
  await p.page.mouse.move(...await at(3, -2), { steps: 5 });
  await p.page.mouse.up();
  assert.deepEqual(await p.next('move'), { type: 'move', id: 1, dx: 2, dz: -2 });
  assert.deepEqual(p.errors, []);
});
