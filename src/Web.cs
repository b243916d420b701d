namespace AetherWall.Web;

/// <summary>
/// Scripts BrowserHost adds to every wallpaper page after the webview bridge and MediaBridge.Script.
/// They run before the page's own scripts, so anything that needs document.body waits for it.
/// </summary>
internal static class PageScripts
{
    /// <summary>
    /// The widget overlay: aetherWallApplyWidgets(settings) draws WidgetSettings (camelCase) into an
    /// open shadow root; edits post {kind:"widgets"} at most 120 ms later, or at once on
    /// aetherWallFlushWidgets(). On a desktop host (window.aetherWallDesktop) the cards are live only
    /// in edit mode, which the toggle and Escape ask for and aetherWallSetEditing(bool) switches.
    /// </summary>
    public const string Widgets = """
(() => {
const desktop = !!window.aetherWallDesktop;
const kinds = ["clock", "note", "tasks"];
const names = {clock:"Zegar", note:"Notatka", tasks:"Zadania"};
const defaults = {clock:{x:.72, y:.08}, note:{x:.72, y:.32}, tasks:{x:.72, y:.6}};
const themes = {Ciemny:[18,22,30,1,"#f3f6fa"], Jasny:[250,251,253,1,"#1a1f29"], "Szkło":[255,255,255,.22,"#fff"], Minimalny:[0,0,0,0,"#fff"]};
const widths = {"Mały":200, "Średni":250, "Duży":310};
const css = `
.layer{position:fixed;inset:0;pointer-events:none;font-family:"Segoe UI",system-ui,sans-serif}
.card{position:absolute;box-sizing:border-box;pointer-events:auto;padding:0 14px 12px;background:var(--bg);color:var(--fg);overflow:hidden}
.shadow{box-shadow:0 10px 30px rgba(0,0,0,.35)}
.glass{backdrop-filter:blur(14px);border:1px solid rgba(255,255,255,.3)}
.minimal{text-shadow:0 1px 3px rgba(0,0,0,.8)}
.inert .card{pointer-events:none}
.editing .card{outline:2px dashed var(--accent);outline-offset:3px}
.handle{cursor:move;touch-action:none;user-select:none;padding:10px 0 6px;font-size:.75em;font-weight:600;letter-spacing:.08em;text-transform:uppercase;color:var(--accent)}
.handle:empty::before{content:"";display:block;width:32px;height:4px;margin:0 auto;border-radius:2px;background:currentColor;opacity:.5}
.time{font-size:calc(2.6em * var(--scale));font-weight:300;line-height:1.1;font-variant-numeric:tabular-nums}
.date{opacity:.75}
textarea,input{font:inherit;color:inherit;background:transparent;border:0;outline:0;margin:0;padding:0}
textarea{display:block;width:100%;height:calc(7em * var(--scale));resize:none}
.row{display:flex;gap:8px;align-items:center;padding:3px 0}
.row input[type=text]{flex:1;min-width:0}
input[type=checkbox]{accent-color:var(--accent)}
.done input[type=text]{text-decoration:line-through;opacity:.6}
.add{font:inherit;color:var(--accent);background:none;border:1px solid currentColor;border-radius:999px;padding:0 10px;margin-top:6px;cursor:pointer}
.inert .add{display:none}`;
let settings = null, state = null, editing = false, timer = 0, tick = 0, host = null, root = null, layer = null, toggle = null;
const post = message => window.chrome?.webview?.postMessage(message);
const live = () => !desktop || editing;
const clamp = (value, min, max, fallback) => Number.isFinite(value) ? Math.min(max, Math.max(min, value)) : fallback;
const el = (tag, className, text) => Object.assign(document.createElement(tag), className ? {className} : {}, text ? {textContent:text} : {});

const send = () => {
  clearTimeout(timer);
  timer = 0;
  post({kind:"widgets", noteText:state.noteText, taskItems:state.taskItems.map(t => ({text:t.text, done:t.done})), positions:state.positions});
};
const changed = () => { clearTimeout(timer); timer = setTimeout(send, 120); };
window.aetherWallFlushWidgets = () => { if (timer) send(); };

const place = (card, left, top) => {
  card.style.left = Math.max(0, Math.min(left, innerWidth - card.offsetWidth)) + "px";
  card.style.top = Math.max(0, Math.min(top, innerHeight - card.offsetHeight)) + "px";
};
const drag = (card, handle, kind) => handle.addEventListener("pointerdown", down => {
  if (!live() || down.button !== 0) return;
  down.preventDefault();
  handle.setPointerCapture(down.pointerId);
  const dx = down.clientX - parseFloat(card.style.left), dy = down.clientY - parseFloat(card.style.top);
  handle.onpointermove = move => place(card, move.clientX - dx, move.clientY - dy);
  handle.onpointerup = handle.onpointercancel = () => {
    handle.onpointermove = handle.onpointerup = handle.onpointercancel = null;
    state.positions[kind] = {x:parseFloat(card.style.left) / innerWidth, y:parseFloat(card.style.top) / innerHeight};
    changed();
  };
});

const clock = card => {
  const time = card.appendChild(el("div", "time")), date = card.appendChild(el("div", "date"));
  const update = () => {
    const now = new Date();
    time.textContent = now.toLocaleTimeString("pl-PL");
    date.textContent = now.toLocaleDateString("pl-PL", {weekday:"long", day:"numeric", month:"long", year:"numeric"});
    tick = setTimeout(update, 1000 - Date.now() % 1000);
  };
  update();
};
const note = card => {
  const text = card.appendChild(el("textarea"));
  text.value = state.noteText;
  text.placeholder = "Notatka…";
  text.oninput = () => { state.noteText = text.value; changed(); };
};
const tasks = card => {
  const list = card.appendChild(el("div"));
  const rows = () => list.replaceChildren(...state.taskItems.map(task => {
    const row = el("div", task.done ? "row done" : "row"), box = row.appendChild(el("input")), text = row.appendChild(el("input"));
    box.type = "checkbox";
    box.checked = task.done;
    box.onclick = event => { if (!live()) event.preventDefault(); };
    box.onchange = () => { task.done = box.checked; row.classList.toggle("done", task.done); changed(); };
    text.type = "text";
    text.value = task.text;
    text.placeholder = "Nowe zadanie";
    text.oninput = () => { task.text = text.value; changed(); };
    return row;
  }));
  rows();
  const add = card.appendChild(el("button", "add", "+ Dodaj"));
  add.title = "Dodaj zadanie";
  add.onclick = () => {
    state.taskItems.push({text:"", done:false});
    rows();
    list.lastChild.querySelector("input[type=text]").focus();
    changed();
  };
};

const mode = () => {
  layer?.classList.toggle("inert", !live());
  layer?.classList.toggle("editing", desktop && editing);
  root?.querySelectorAll("textarea,input[type=text]").forEach(input => input.readOnly = !live());
  if (!toggle) return;
  toggle.textContent = editing ? "✓" : "✎";
  toggle.setAttribute("aria-pressed", editing);
  toggle.style.background = editing ? "#8fccf0" : "rgba(18,22,30,.6)";
  toggle.style.color = editing ? "#10141c" : "#fff";
};
const draw = () => {
  if (!document.body) return document.addEventListener("DOMContentLoaded", draw, {once:true});
  if (!host) {
    host = el("div");
    host.id = "aetherwall-widgets";
    host.style.cssText = "all:initial;position:fixed;inset:0;z-index:2147483646;pointer-events:none";
    root = host.attachShadow({mode:"open"});
  }
  if (!host.isConnected) document.body.append(host);
  clearTimeout(tick);
  layer = el("div", "layer");
  root.replaceChildren(el("style", "", css), layer);
  const width = widths[settings.size] ?? 250;
  for (const kind of kinds) {
    if (!settings[kind]) continue;
    const look = settings.appearance?.[kind] ?? {}, theme = look.theme ?? settings.theme;
    const [r, g, b, alpha, color] = themes[theme] ?? themes.Ciemny;
    const card = layer.appendChild(el("div", "card" + (look.shadow !== false ? " shadow" : "") + (theme === "Szkło" ? " glass" : theme === "Minimalny" ? " minimal" : "")));
    card.dataset.widget = kind;
    card.style.setProperty("--bg", `rgba(${r},${g},${b},${alpha * clamp(look.opacity, 20, 100, 95) / 100})`);
    card.style.setProperty("--fg", color);
    card.style.setProperty("--accent", look.accent || "#8fccf0");
    card.style.setProperty("--scale", width / 250);
    card.style.width = width + "px";
    card.style.fontSize = clamp(look.fontSize, 10, 28, 14) + "px";
    card.style.borderRadius = clamp(look.radius, 0, 40, 20) + "px";
    drag(card, card.appendChild(el("div", "handle", look.heading !== false ? names[kind] : "")), kind);
    ({clock, note, tasks})[kind](card);
    place(card, state.positions[kind].x * innerWidth, state.positions[kind].y * innerHeight);
  }
  mode();
};
window.aetherWallApplyWidgets = value => {
  settings = value ?? {};
  const positions = {};
  for (const kind of kinds) {
    const p = settings.positions?.[kind];
    positions[kind] = Number.isFinite(p?.x) && Number.isFinite(p?.y) ? {x:p.x, y:p.y} : defaults[kind];
  }
  state = {noteText:String(settings.noteText ?? ""), taskItems:(settings.taskItems ?? []).map(t => ({text:String(t.text ?? ""), done:!!t.done})), positions};
  draw();
};
window.aetherWallSetEditing = value => {
  editing = !!value;
  if (!editing) {
    window.aetherWallFlushWidgets();
    if (root?.activeElement) root.activeElement.blur();
  }
  mode();
};
addEventListener("resize", () => root?.querySelectorAll(".card").forEach(card =>
  place(card, state.positions[card.dataset.widget].x * innerWidth, state.positions[card.dataset.widget].y * innerHeight)));

if (!desktop) return;
addEventListener("keydown", event => {
  if (event.key !== "Escape" || !editing) return;
  window.aetherWallFlushWidgets();
  post({kind:"edit", editing:false});
}, true);
const makeToggle = () => {
  toggle = el("button", "", "✎");
  toggle.id = "aetherwall-edit-toggle";
  toggle.type = "button";
  toggle.title = "Edytuj pulpit";
  toggle.style.cssText = "all:initial;position:fixed;top:14px;right:14px;z-index:2147483647;box-sizing:border-box;width:38px;height:38px;border-radius:50%;border:1px solid rgba(255,255,255,.35);font:18px/36px 'Segoe UI Symbol',sans-serif;text-align:center;cursor:pointer";
  toggle.addEventListener("click", () => post({kind:"edit", editing:true}));
  document.body.append(toggle);
  mode();
};
if (document.body) makeToggle(); else document.addEventListener("DOMContentLoaded", makeToggle, {once:true});
})();
""";

    /// <summary>
    /// aetherWallSetFrameRate(fps) lets requestAnimationFrame callbacks run at most fps times a second
    /// (no cap until it is first called); aetherWallSetReducedMotion(bool) stops CSS animations and
    /// transitions.
    /// </summary>
    public const string FrameLimit = """
(() => {
const request = window.requestAnimationFrame.bind(window);
let interval = 0, last = 0, frame = 0, next = 0, queue = new Map();
const run = time => {
  frame = 0;
  const elapsed = time - last;
  if (elapsed < interval - 1) { frame = request(run); return; }
  last = elapsed < interval * 2 ? last + interval : time;
  const due = queue;
  queue = new Map();
  for (const callback of due.values()) try { callback(time); } catch (error) { reportError(error); }
};
window.requestAnimationFrame = callback => {
  queue.set(++next, callback);
  frame ||= request(run);
  return next;
};
window.cancelAnimationFrame = id => { queue.delete(id); };
window.aetherWallSetFrameRate = fps => { interval = fps > 0 ? 1000 / fps : 0; };
window.aetherWallSetReducedMotion = on => {
  const html = document.documentElement;
  if (!html) return;
  if (on && !document.getElementById("aetherwall-reduced-motion")) {
    const style = document.createElement("style");
    style.id = "aetherwall-reduced-motion";
    style.textContent = ".aetherwall-reduced-motion *,.aetherwall-reduced-motion *::before,.aetherwall-reduced-motion *::after{animation-duration:.01ms!important;animation-delay:0s!important;animation-iteration-count:1!important;transition:none!important;scroll-behavior:auto!important}";
    (document.head ?? html).append(style);
  }
  html.classList.toggle("aetherwall-reduced-motion", !!on);
};
})();
""";
}
