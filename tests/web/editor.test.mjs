import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { execFileSync } from 'node:child_process';
import { open } from './page.mjs';

// The samples' and lessons' programs, printed by the core itself.
const programs = execFileSync('dotnet', ['run', '--project', new URL('dump', import.meta.url).pathname],
  { encoding: 'utf8', maxBuffer: 1 << 24 }).split('\n').filter(l => /^(sample|lesson) /.test(l))
  .map(l => l.split('\t')).map(([name, json]) => [name, JSON.parse(json)]);
programs.push(['start', { scripts: [{ op: 'event_start' }] }]);

// Ids dropped; a text node in an input reads the same as a field of that name.
const norm = n => {
  const fields = { ...n.fields }, inputs = {};
  for (const [k, c] of Object.entries(n.inputs || {})) if (c.op === 'text') fields[k] = c.fields.TEXT; else inputs[k] = norm(c);
  return { op: n.op, fields, inputs, body: (n.body || []).map(norm), else: (n.else || []).map(norm) };
};
const ids = n => [n.id, ...Object.values(n.inputs).flatMap(ids), ...n.body.flatMap(ids), ...n.else.flatMap(ids)];

let p;
before(async () => { p = await open('blockly/index.html'); });
after(() => p.close());

test('ready arrives, every program comes back with ids, and its workspace loads back to the same program', async () => {
  await p.next('ready');
  for (const [name, program] of programs) {
    await p.cmd({ cmd: 'loadProgram', program });
    const back = await p.next('program');
    assert.deepEqual(back.program.scripts.map(norm), program.scripts.map(norm), name);
    assert.ok(back.program.scripts.flatMap(ids).every(id => typeof id === 'string' && id), name);
    await p.cmd({ cmd: 'load', workspace: back.workspace });
    assert.deepEqual((await p.next('program')).program, back.program, name);
  }
  assert.deepEqual(p.errors, []);
});

test('a highlight and an error land on the block with that id', async () => {
  await p.cmd({ cmd: 'loadProgram', program: programs.find(([n]) => n === 'lesson 2')[1] });
  const id = (await p.next('program')).program.scripts[0].body[1].id;
  await p.cmd({ cmd: 'highlight', ids: [id, 'nope'] });
  await p.cmd({ cmd: 'error', id, message: 'خطأ' });
  const seen = await p.page.evaluate(() => Blockly.getMainWorkspace().getAllBlocks(false)
    .filter(b => b.getSvgRoot().classList.contains('blocklyHighlighted') || b.getIcon(Blockly.icons.IconType.WARNING))
    .map(b => [b.id, b.getSvgRoot().classList.contains('blocklyHighlighted'), b.getIcon(Blockly.icons.IconType.WARNING)?.getText()]));
  assert.deepEqual(seen, [[id, true, 'خطأ']]);
});
