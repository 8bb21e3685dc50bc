// The studio's block editor: one block per op the interpreter runs, exported as PrimeProgram JSON
// ({scripts:[{id, op, fields, inputs, body, else}]}) and talking to BlockEditorView through the
// HybridWebView bridge.
'use strict';

const send = m => window.HybridWebView.SendRawMessage(JSON.stringify(m));
window.onerror = msg => send({ type: 'jsError', message: String(msg) });

// ---- Blocks ----
const dd = (name, options) => ({ type: 'field_dropdown', name, options });
const txt = (name, text) => ({ type: 'field_input', name, text });
const num = (name, v) => ({ type: 'input_value', name, shadow: { type: 'math_number', fields: { NUM: v } } });
const str = (name, v) => ({ type: 'input_value', name, shadow: { type: 'text', fields: { TEXT: v } } });
const cond = name => ({ type: 'input_value', name, check: 'Boolean' });
const VAR = { type: 'field_variable', name: 'VAR' };

const PORT = dd('PORT', ['A', 'B', 'C', 'D', 'E', 'F'].map(p => [p, p]));
const UNIT = dd('UNIT', [['سم', 'cm'], ['بوصة', 'inches'], ['دورات', 'rotations'], ['درجات', 'degrees'], ['ثوانٍ', 'seconds']]);
const COLOR = dd('COLOR', [['الأحمر', 'red'], ['الأخضر', 'green'], ['الأزرق', 'blue'], ['الأصفر', 'yellow'],
  ['الأسود', 'black'], ['الأبيض', 'white'], ['البرتقالي', 'orange'], ['السماوي', 'azure'],
  ['الفيروزي', 'turquoise'], ['البنفسجي', 'purple'], ['الأرجواني', 'magenta']]);
const FACE = '0000009090000009000909990';

const CATS = {
  events: ['الأحداث', '#FFBF00'], move: ['الحركة', '#FF66BA'], motors: ['الموتورات', '#0090F5'],
  light: ['المصفوفة', '#9A5CFF'], sound: ['الصوت', '#CF63CF'], control: ['التحكم', '#FFAB19'],
  sensors: ['الحساسات', '#4CBFE6'], operators: ['العمليات', '#59C059'], variables: ['المتغيرات', '#FF8C1A'],
};

// type: [category, shape, label, ...arguments]; shape: hat, stmt, c (one statement input),
// c2 (if-else), num (number reporter), bool (boolean reporter).
const BLOCKS = {
  event_start: ['events', 'hat', 'عند بدء البرنامج'],
  event_button: ['events', 'hat', 'عند %2 الزر %1', dd('BUTTON', [['الأيسر', 'left'], ['الأيمن', 'right']]),
    dd('EVENT', [['ضغط', 'pressed'], ['ترك', 'released']])],
  event_broadcast: ['events', 'hat', 'عند استقبال %1', txt('MESSAGE', 'رسالة')],
  event_broadcast_send: ['events', 'stmt', 'أرسل %1', txt('MESSAGE', 'رسالة')],
  event_broadcast_wait: ['events', 'stmt', 'أرسل %1 وانتظر', txt('MESSAGE', 'رسالة')],

  move_move: ['move', 'stmt', 'تحرّك %1 %2 %3', dd('DIRECTION', [['للأمام', 'forward'], ['للخلف', 'back']]), num('VALUE', 10), UNIT],
  move_steer: ['move', 'stmt', 'تحرّك بتوجيه %1 لمسافة %2 %3', num('STEERING', 100), num('VALUE', 190), UNIT],
  move_start: ['move', 'stmt', 'ابدأ الحركة بتوجيه %1', num('STEERING', 0)],
  move_stop: ['move', 'stmt', 'أوقف الحركة'],
  move_set_speed: ['move', 'stmt', 'اضبط سرعة الحركة على %1 %%', num('SPEED', 50)],

  motor_run_for: ['motors', 'stmt', 'الموتور %1 يدور %2 لمدة %3 %4', PORT,
    dd('DIRECTION', [['مع عقارب الساعة', 'cw'], ['عكس عقارب الساعة', 'ccw']]), num('VALUE', 90),
    dd('UNIT', [['درجات', 'degrees'], ['دورات', 'rotations'], ['ثوانٍ', 'seconds']])],

  light_image: ['light', 'stmt', 'اعرض الصورة %1', txt('PATTERN', FACE)],
  light_image_for: ['light', 'stmt', 'اعرض الصورة %1 لمدة %2 ثانية', txt('PATTERN', FACE), num('SECONDS', 2)],
  light_write: ['light', 'stmt', 'اكتب %1', str('TEXT', 'Hello')],
  light_center_button: ['light', 'stmt', 'اجعل ضوء الزر %1', COLOR],

  sound_beep: ['sound', 'stmt', 'صفّر بالنغمة %1', num('NOTE', 60)],
  sound_beep_for: ['sound', 'stmt', 'صفّر بالنغمة %1 لمدة %2 ثانية', num('NOTE', 60), num('SECONDS', 0.2)],

  control_wait: ['control', 'stmt', 'انتظر %1 ثانية', num('SECONDS', 1)],
  control_repeat: ['control', 'c', 'كرّر %1 مرات', num('TIMES', 10)],
  control_forever: ['control', 'c', 'كرّر للأبد'],
  control_repeat_until: ['control', 'c', 'كرّر حتى %1', cond('CONDITION')],
  control_wait_until: ['control', 'stmt', 'انتظر حتى %1', cond('CONDITION')],
  control_if: ['control', 'c', 'إذا %1', cond('CONDITION')],
  control_if_else: ['control', 'c2', 'إذا %1', cond('CONDITION')],

  color_sensor_is_color: ['sensors', 'bool', 'حساس اللون %1 يرى %2؟', PORT, COLOR],
  color_sensor_reflection: ['sensors', 'num', 'الضوء المنعكس %1', PORT],
  distance_sensor_is: ['sensors', 'bool', 'مسافة %1 %2 %3 سم؟', PORT,
    dd('OP', [['أقرب من', 'closer'], ['أبعد من', 'farther']]), num('VALUE', 10)],
  hub_angle: ['sensors', 'num', 'زاوية %1', dd('AXIS', [['الانعطاف', 'yaw'], ['الميل', 'pitch'], ['الدوران', 'roll']])],
  hub_reset_yaw: ['sensors', 'stmt', 'صفّر زاوية الانعطاف'],
  sensor_timer: ['sensors', 'num', 'المؤقت'],
  sensor_reset_timer: ['sensors', 'stmt', 'صفّر المؤقت'],

  operator_subtract: ['operators', 'num', '%1 − %2', num('NUM1', 0), num('NUM2', 0)],
  operator_multiply: ['operators', 'num', '%1 × %2', num('NUM1', 0), num('NUM2', 0)],
  operator_divide: ['operators', 'num', '%1 ÷ %2', num('NUM1', 0), num('NUM2', 0)],
  operator_lt: ['operators', 'bool', '%1 أصغر من %2', num('OPERAND1', 0), num('OPERAND2', 50)],
  operator_gt: ['operators', 'bool', '%1 أكبر من %2', num('OPERAND1', 0), num('OPERAND2', 50)],
  operator_equals: ['operators', 'bool', '%1 = %2', num('OPERAND1', 0), num('OPERAND2', 50)],
  operator_or: ['operators', 'bool', '%1 أو %2', cond('OPERAND1'), cond('OPERAND2')],

  data_set: ['variables', 'stmt', 'اجعل %1 = %2', VAR, num('VALUE', 0)],
  data_change: ['variables', 'stmt', 'غيّر %1 بمقدار %2', VAR, num('VALUE', 1)],
  data_variable: ['variables', 'num', '%1', VAR],
};

Blockly.defineBlocksWithJsonArray(Object.entries(BLOCKS).map(([type, [cat, shape, label, ...args]]) => {
  const d = { type, message0: label, args0: args, colour: CATS[cat][1], inputsInline: true };
  if (shape === 'num') d.output = null;
  else if (shape === 'bool') d.output = 'Boolean';
  else { d.nextStatement = null; if (shape !== 'hat') d.previousStatement = null; }
  if (shape[0] === 'c') { d.message1 = '%1'; d.args1 = [{ type: 'input_statement', name: 'BODY' }]; }
  if (shape === 'c2') { d.message2 = 'وإلا'; d.message3 = '%1'; d.args3 = [{ type: 'input_statement', name: 'ELSE' }]; }
  return d;
}));

// The shadow an input of `type` starts with, as Blockly's serialization state (a fresh copy).
const shadowOf = (type, name) => {
  const a = BLOCKS[type] && BLOCKS[type].slice(3).find(a => a.name === name && a.shadow);
  return a && JSON.parse(JSON.stringify(a.shadow));
};
const withShadows = type => {
  const inputs = {};
  for (const a of BLOCKS[type].slice(3)) if (a.shadow) inputs[a.name] = { shadow: shadowOf(type, a.name) };
  return { kind: 'block', type, inputs };
};

const toolbox = {
  kind: 'categoryToolbox',
  contents: Object.entries(CATS).map(([id, [name, colour]]) => id === 'variables'
    ? { kind: 'category', name, colour, custom: 'PRIME_VARS' }
    : { kind: 'category', name, colour, contents: Object.keys(BLOCKS).filter(t => BLOCKS[t][0] === id).map(withShadows) }),
};

const ws = Blockly.inject('blockly', {
  toolbox, rtl: true, renderer: 'zelos', media: 'vendor/media/', trashcan: true,
  zoom: { controls: true, wheel: true, startScale: 0.8 },
});

// The Variables category: a button that makes a variable, then data_set/data_change on the first
// variable and one data_variable per variable.
ws.registerButtonCallback('NEW_VAR', b => Blockly.Variables.createVariableButtonHandler(b.getTargetWorkspace()));
ws.registerToolboxCategoryCallback('PRIME_VARS', w => {
  const list = [{ kind: 'button', text: 'أنشئ متغيراً', callbackKey: 'NEW_VAR' }];
  const vars = w.getVariableMap().getVariablesOfType('');
  if (vars.length) {
    const v = { name: vars[0].getName() };
    list.push({ ...withShadows('data_set'), fields: { VAR: v } }, { ...withShadows('data_change'), fields: { VAR: v } });
    for (const x of vars) list.push({ kind: 'block', type: 'data_variable', fields: { VAR: { name: x.getName() } } });
  }
  return list;
});

// ---- Export: hat stacks to PrimeProgram JSON ----
function node(b) {
  const n = { id: b.id, op: b.type, fields: {}, inputs: {}, body: [], else: [] };
  let statements = 0;
  for (const input of b.inputList) {
    for (const f of input.fieldRow)
      if (f.name) n.fields[f.name] = f instanceof Blockly.FieldVariable ? f.getText() : String(f.getValue());
    const child = input.connection && input.connection.targetBlock();
    if (input.type === Blockly.inputs.inputTypes.VALUE) { if (child) n.inputs[input.name] = node(child); }
    else if (input.type === Blockly.inputs.inputTypes.STATEMENT) n[statements++ ? 'else' : 'body'] = chain(child);
  }
  return n;
}
function chain(b) {
  const list = [];
  for (; b; b = b.getNextBlock()) list.push(node(b));
  return list;
}
function program() {
  const hats = ws.getTopBlocks(true).filter(b => BLOCKS[b.type] && BLOCKS[b.type][1] === 'hat');
  return { scripts: hats.map(b => ({ ...node(b), body: chain(b.getNextBlock()) })) };
}
const sendProgram = () => send({ type: 'program', program: program(), workspace: Blockly.serialization.workspaces.save(ws) });

// ---- Import: PrimeProgram JSON to blocks ----
function state(n) {
  const s = { type: n.op, fields: {}, inputs: {} };
  if (n.id) s.id = n.id;
  for (const [k, v] of Object.entries(n.fields || {})) {
    const shadow = shadowOf(n.op, k);
    // A text field where the block has a value input becomes that input's shadow.
    if (shadow) { shadow.fields[Object.keys(shadow.fields)[0]] = v; s.inputs[k] = { shadow }; }
    else s.fields[k] = k === 'VAR' ? { name: v } : v;
  }
  for (const [k, c] of Object.entries(n.inputs || {}))
    s.inputs[k] = c.op === 'math_number' || c.op === 'text' ? { shadow: state(c) } : { block: state(c), shadow: shadowOf(n.op, k) };
  for (const a of (BLOCKS[n.op] || []).slice(3)) if (a.shadow && !s.inputs[a.name]) s.inputs[a.name] = { shadow: shadowOf(n.op, a.name) };
  // Under a hat the body is the next-chain; in a C-block it fills the statement inputs.
  const hat = BLOCKS[n.op] && BLOCKS[n.op][1] === 'hat';
  if (n.body && n.body.length) (hat ? s : s.inputs)[hat ? 'next' : 'BODY'] = { block: chainState(n.body) };
  if (n.else && n.else.length) s.inputs.ELSE = { block: chainState(n.else) };
  return s;
}
function chainState(list) {
  const first = state(list[0]);
  let s = first;
  for (const n of list.slice(1)) s = (s.next = { block: state(n) }).block;
  return first;
}

function replace(fill) {
  clearError();
  Blockly.Events.disable();
  try { ws.clear(); fill(); } finally { Blockly.Events.enable(); }
  ws.clearUndo();
  sendProgram();
}

// ---- Commands from the app ----
let errorBlock = null;
function clearError() {
  if (errorBlock && !errorBlock.isDisposed()) errorBlock.setWarningText(null);
  errorBlock = null;
}
const commands = {
  load: m => replace(() => Blockly.serialization.workspaces.load(m.workspace || {}, ws)),
  loadProgram: m => replace(() => {
    const blocks = ((m.program && m.program.scripts) || []).map(n => Blockly.serialization.blocks.append(state(n), ws));
    Blockly.renderManagement.triggerQueuedRenders();
    let y = 20;
    for (const b of blocks) { b.moveTo(new Blockly.utils.Coordinate(20, y)); y += b.getHeightWidth().height + 40; }
    ws.scrollCenter();
  }),
  highlight: m => {
    ws.highlightBlock(null);
    for (const id of m.ids || []) ws.highlightBlock(id, true);
  },
  error: m => {
    clearError();
    const b = ws.getBlockById(m.id);
    if (!b) return;
    b.setWarningText(m.message);
    b.getIcon(Blockly.icons.IconType.WARNING).setBubbleVisible(true);
    ws.centerOnBlock(m.id);
    errorBlock = b;
  },
  clearError,
};

window.addEventListener('HybridWebViewMessageReceived', e => {
  const m = JSON.parse(e.detail.message);
  if (commands[m.cmd]) commands[m.cmd](m);
});

// Every change that is not a UI event sends the program, once things settle.
let pending = null;
ws.addChangeListener(e => {
  if (e.isUiEvent) return;
  clearTimeout(pending);
  pending = setTimeout(sendProgram, 300);
});

send({ type: 'ready' });
