/*
 * Produces the Graph tab page by serializing nodes, edges, focus, local mode, saved layouts and
 * localized labels into JSON. That JSON and the theme colours are substituted into a fixed HTML
 * template. The embedded script runs a force layout on a canvas, handles drag, pan, zoom,
 * filtering and local mode, and posts selections, edge clicks, double-click opens, expand requests
 * and saved positions back to the host. ShrinkForNavigate separately cuts a large graph down to
 * its most connected nodes, for a page too large to navigate to.
 */
using System.Text.Json;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Views;

namespace GalroVik.Preview.Services;

/// <summary>
/// The Graph tab's page: one self-contained HTML file (no network) that lays out and draws the
/// graph on a canvas and talks to the window through <c>chrome.webview.postMessage</c>:
/// <c>select</c>, <c>openNode</c>, <c>selectEdge</c>, <c>expandGraph</c> and <c>layoutSave</c>.
/// The window calls <c>resize()</c>, <c>ensureInitialFocus()</c> and <c>selectNode(id)</c>.
/// </summary>
internal static class KnowledgeMapGraphHtml
{
    /// <summary>The most connected nodes a shrunk graph keeps.</summary>
    private const int ShrinkNodeCount = 1500;

    /// <summary>
    /// Placeholders are filled by plain string replacement, and __FG__ occurs several times, in the
    /// CSS and in the canvas fill and stroke styles. The script lowercases node ids, edge ends,
    /// layout keys and the focus id, so all of them match regardless of case.
    /// </summary>
    public static string Build(OkfGraphModel graph, bool dark, KnowledgeMapGraphViewOptions? options)
    {
        // Weight w sets the drawn radius as 4 + 2·√w: weight 1 gives 6 and weight 9 gives 10.
        // Labels show when zoomed past 0.7 or when w > 4. Edge files are sent back with
        // selectEdge. A non-null layouts value starts the simulation at 0.3 energy instead of 1,
        // so saved positions drift less. Local mode shows only the selected, or else focused, node
        // and its neighbours.
        var data = new
        {
            nodes = graph.Nodes.Select(n => new { id = n.Id, label = n.Label, group = n.Group, w = n.Weight }),
            edges = graph.Edges.Select(e => new { from = e.From, to = e.To, kind = e.Kind, w = e.Weight, files = e.Files }),
            focus = options?.FocusFileId,
            local = options?.StartInLocalMode == true,
            layouts = options?.Layouts?.ToDictionary(l => l.Key, l => new { x = l.Value.X, y = l.Value.Y, pinned = l.Value.Pinned }),
        };
        // The HUD counts come from the graph as passed in, including edges the page drops because
        // an endpoint is not among the nodes.
        var text = new
        {
            filter = LibraryStrings.Graph_FilterPlaceholder,
            fit = LibraryStrings.Graph_FitTooltip,
            local = LibraryStrings.Graph_Local,
            more = LibraryStrings.Graph_More,
            moreTip = LibraryStrings.Graph_MoreTooltip,
            hud = LibraryStrings.Format(LibraryStrings.Graph_HudCounts, graph.Nodes.Count, graph.Edges.Count),
        };
        // The serializer escapes <, > and &, so the data cannot close the script element.
        return Page
            .Replace("__BG__", dark ? "#1a1d23" : "#f4f5f7")
            .Replace("__FG__", dark ? "#e6e8eb" : "#1f2328")
            .Replace("__DATA__", JsonSerializer.Serialize(data))
            .Replace("__TEXT__", JsonSerializer.Serialize(text));
    }

    /// <summary>
    /// A smaller graph for a page too large to navigate to: the most connected nodes, the edges
    /// between them, without their file lists.
    /// </summary>
    public static OkfGraphModel ShrinkForNavigate(OkfGraphModel graph)
    {
        // Every edge adds one to each end, with ids compared ignoring case, so a self-loop counts
        // twice for its node. A node with no edges has degree 0 through GetValueOrDefault.
        var degree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var edge in graph.Edges)
        {
            degree[edge.From] = degree.GetValueOrDefault(edge.From) + 1;
            degree[edge.To] = degree.GetValueOrDefault(edge.To) + 1;
        }

        // Ties in degree are broken by id, so the kept set does not depend on input order.
        // Example: with 2000 nodes, the 1500 with the most edge ends are kept and the rest
        // dropped.
        var kept = graph.Nodes
            .OrderByDescending(n => degree.GetValueOrDefault(n.Id))
            .ThenBy(n => n.Id, StringComparer.OrdinalIgnoreCase)
            .Take(ShrinkNodeCount)
            .ToList();
        var ids = new HashSet<string>(kept.Select(n => n.Id), StringComparer.OrdinalIgnoreCase);
        // A new model receives the results, so the input's lists are not modified, though the kept
        // node objects are shared with it.
        var shrunk = new OkfGraphModel();
        shrunk.Nodes.AddRange(kept);
        // Only edges with both ends kept survive, and each is copied without its file list, which
        // keeps that data out of the serialized page.
        shrunk.Edges.AddRange(graph.Edges
            .Where(e => ids.Contains(e.From) && ids.Contains(e.To))
            .Select(e => new OkfGraphEdge { From = e.From, To = e.To, Kind = e.Kind, Weight = e.Weight }));
        OkfGraphBuilder.SetCounts(shrunk);
        return shrunk;
    }

    /// <summary>
    /// Nodes without a saved layout start on a golden-angle spiral (angle 2.4·i, radius 24·√(i+1)).
    /// Each tick repels visible nodes within neighbouring 120-unit grid cells (900/d²), pulls them
    /// toward the origin and springs edges toward length 70. It then damps velocity by 0.6 and caps
    /// a step at 30. Alpha decays by 0.97, and below 0.02 the loop only draws. Pinned and dragged
    /// nodes stay put. A drag pins the node and posts every node's position, a still click selects,
    /// and a click on empty space near an edge posts that edge.
    /// </summary>
    private const string Page = """
<!DOCTYPE html>
<html><head><meta charset="utf-8">
<style>
html,body{margin:0;height:100%;overflow:hidden;background:__BG__;color:__FG__;font:13px "Segoe UI",sans-serif}
#c{display:block;width:100%;height:100%;cursor:grab}
#bar{position:absolute;top:8px;left:8px;display:flex;gap:6px}
#bar input,#bar button{font:inherit;color:inherit;background:transparent;border:1px solid #8884;border-radius:6px;padding:4px 8px}
#bar button.on{background:#4f8cff44}
#hud{position:absolute;bottom:8px;left:10px;opacity:.7}
</style></head><body>
<canvas id="c"></canvas>
<div id="bar"><input id="filter"><button id="fit">&#x2922;</button><button id="local"></button><button id="more"></button></div>
<div id="hud"></div>
<script>
const D = __DATA__, T = __TEXT__;
const post = m => { try { window.chrome.webview.postMessage(JSON.stringify(m)); } catch (e) {} };
const cv = document.getElementById('c'), ctx = cv.getContext('2d');
const $ = id => document.getElementById(id);
$('filter').placeholder = T.filter; $('fit').title = T.fit; $('local').textContent = T.local;
$('more').textContent = T.more; $('more').title = T.moreTip; $('hud').textContent = T.hud;
const L = {}; for (const k in (D.layouts || {})) L[k.toLowerCase()] = D.layouts[k];
const byId = {};
const nodes = D.nodes.map((n, i) => {
  const l = L[n.id.toLowerCase()], a = i * 2.39996, r = 24 * Math.sqrt(i + 1);
  const node = Object.assign(n, { x: l ? l.x : Math.cos(a) * r, y: l ? l.y : Math.sin(a) * r, vx: 0, vy: 0, pinned: !!(l && l.pinned), nb: [] });
  byId[n.id.toLowerCase()] = node; return node;
});
const edges = D.edges.map(e => ({ e, a: byId[e.from.toLowerCase()], b: byId[e.to.toLowerCase()] })).filter(e => e.a && e.b);
edges.forEach(e => { e.a.nb.push(e.b); e.b.nb.push(e.a); });
const colors = { tag: '#4f8cff', file: '#9aa4b2', folder: '#f0a030' };
const color = n => colors[n.group] || 'hsl(' + ([...n.group].reduce((h, c) => h * 31 + c.charCodeAt(0), 7) % 360) + ',55%,55%)';
const radius = n => 4 + Math.sqrt(n.w || 1) * 2;
let view = { x: 0, y: 0, k: 1 }, sel = null, local = D.local, match = '', alpha = D.layouts ? 0.3 : 1, W = 0, H = 0;
const find = id => id ? byId[String(id).toLowerCase()] : null;
let focus = find(D.focus);
function visible() {
  const c = sel || focus;
  if (!local || !c) return new Set(nodes);
  return new Set([c, ...c.nb]);
}
let shown = visible();
function tick() {
  const list = nodes.filter(n => shown.has(n)), cell = 120, grid = new Map();
  for (const n of list) { const key = Math.floor(n.x / cell) + ',' + Math.floor(n.y / cell); (grid.get(key) || grid.set(key, []).get(key)).push(n); }
  for (const n of list) {
    const gx = Math.floor(n.x / cell), gy = Math.floor(n.y / cell);
    for (let i = -1; i <= 1; i++) for (let j = -1; j <= 1; j++) for (const m of grid.get((gx + i) + ',' + (gy + j)) || []) {
      if (m === n) continue;
      let dx = n.x - m.x, dy = n.y - m.y, d2 = dx * dx + dy * dy || 0.01;
      const f = 900 / d2; n.vx += dx * f * alpha; n.vy += dy * f * alpha;
    }
    n.vx -= n.x * 0.002 * alpha; n.vy -= n.y * 0.002 * alpha;
  }
  for (const { a, b } of edges) {
    if (!shown.has(a) || !shown.has(b)) continue;
    const dx = b.x - a.x, dy = b.y - a.y, d = Math.sqrt(dx * dx + dy * dy) || 1, f = (d - 70) * 0.03 * alpha / d;
    a.vx += dx * f; a.vy += dy * f; b.vx -= dx * f; b.vy -= dy * f;
  }
  for (const n of list) {
    if (n.pinned || n === drag) { n.vx = n.vy = 0; continue; }
    n.vx *= 0.6; n.vy *= 0.6; n.x += Math.max(-30, Math.min(30, n.vx)); n.y += Math.max(-30, Math.min(30, n.vy));
  }
  alpha *= 0.97;
}
function draw() {
  ctx.setTransform(devicePixelRatio, 0, 0, devicePixelRatio, 0, 0);
  ctx.clearRect(0, 0, W, H);
  ctx.translate(W / 2 + view.x, H / 2 + view.y); ctx.scale(view.k, view.k);
  ctx.lineWidth = 1 / view.k;
  for (const { a, b } of edges) {
    if (!shown.has(a) || !shown.has(b)) continue;
    ctx.strokeStyle = (sel && (a === sel || b === sel)) ? '#4f8cffcc' : '#8886';
    ctx.beginPath(); ctx.moveTo(a.x, a.y); ctx.lineTo(b.x, b.y); ctx.stroke();
  }
  ctx.font = (12 / view.k) + 'px Segoe UI, sans-serif'; ctx.fillStyle = '__FG__';
  for (const n of nodes) {
    if (!shown.has(n)) continue;
    const hit = match && n.label.toLowerCase().includes(match);
    ctx.globalAlpha = match && !hit ? 0.25 : 1;
    ctx.beginPath(); ctx.arc(n.x, n.y, radius(n), 0, 7); ctx.fillStyle = color(n); ctx.fill();
    if (n === sel || n === focus) { ctx.strokeStyle = '__FG__'; ctx.lineWidth = 2 / view.k; ctx.stroke(); ctx.lineWidth = 1 / view.k; }
    if (view.k > 0.7 || n === sel || hit || (n.w || 1) > 4) { ctx.fillStyle = '__FG__'; ctx.fillText(n.label, n.x + radius(n) + 2, n.y + 4); }
  }
  ctx.globalAlpha = 1;
}
function loop() { if (alpha > 0.02) { tick(); tick(); } draw(); requestAnimationFrame(loop); }
function toWorld(ev) { return { x: (ev.clientX - W / 2 - view.x) / view.k, y: (ev.clientY - H / 2 - view.y) / view.k }; }
function nodeAt(p) { let best = null; for (const n of nodes) if (shown.has(n) && Math.hypot(n.x - p.x, n.y - p.y) <= radius(n) + 3 / view.k) best = n; return best; }
function edgeAt(p) {
  for (const ed of edges) {
    const { a, b } = ed; if (!shown.has(a) || !shown.has(b)) continue;
    const dx = b.x - a.x, dy = b.y - a.y, t = Math.max(0, Math.min(1, ((p.x - a.x) * dx + (p.y - a.y) * dy) / (dx * dx + dy * dy || 1)));
    if (Math.hypot(a.x + t * dx - p.x, a.y + t * dy - p.y) < 5 / view.k) return ed;
  }
  return null;
}
function center(n) { view.x = -n.x * view.k; view.y = -n.y * view.k; }
function fit() {
  const list = nodes.filter(n => shown.has(n)); if (!list.length) return;
  const xs = list.map(n => n.x), ys = list.map(n => n.y);
  const w = Math.max(...xs) - Math.min(...xs) + 80, h = Math.max(...ys) - Math.min(...ys) + 80;
  view.k = Math.min(2, W / w, H / h);
  view.x = -(Math.max(...xs) + Math.min(...xs)) / 2 * view.k; view.y = -(Math.max(...ys) + Math.min(...ys)) / 2 * view.k;
}
function choose(n) { sel = n; if (local) { shown = visible(); alpha = Math.max(alpha, 0.5); } }
let drag = null, pan = null, moved = false;
cv.addEventListener('mousedown', ev => { const p = toWorld(ev); drag = nodeAt(p); pan = drag ? null : { x: ev.clientX - view.x, y: ev.clientY - view.y }; moved = false; });
addEventListener('mousemove', ev => {
  if (drag) { const p = toWorld(ev); drag.x = p.x; drag.y = p.y; moved = true; }
  else if (pan) { view.x = ev.clientX - pan.x; view.y = ev.clientY - pan.y; moved = true; }
});
addEventListener('mouseup', ev => {
  if (drag && moved) {
    drag.pinned = true;
    post({ type: 'layoutSave', nodes: nodes.map(n => ({ id: n.id, x: n.x, y: n.y, pinned: n.pinned })) });
  } else if (drag) {
    choose(drag); post({ type: 'select', id: drag.id });
  } else if (pan && !moved) {
    const ed = edgeAt(toWorld(ev));
    if (ed) post({ type: 'selectEdge', from: ed.a.id, to: ed.b.id, fromLabel: ed.a.label, toLabel: ed.b.label, files: ed.e.files || [] });
  }
  drag = null; pan = null;
});
cv.addEventListener('dblclick', ev => { const n = nodeAt(toWorld(ev)); if (n) post({ type: 'openNode', id: n.id }); });
cv.addEventListener('wheel', ev => {
  ev.preventDefault();
  const f = ev.deltaY < 0 ? 1.15 : 1 / 1.15, mx = ev.clientX - W / 2, my = ev.clientY - H / 2;
  view.x = mx - (mx - view.x) * f; view.y = my - (my - view.y) * f; view.k *= f;
}, { passive: false });
$('filter').addEventListener('input', ev => { match = ev.target.value.trim().toLowerCase(); });
$('fit').onclick = fit;
$('local').onclick = () => { local = !local; $('local').classList.toggle('on', local); shown = visible(); alpha = Math.max(alpha, 0.5); fit(); };
$('more').onclick = () => post({ type: 'expandGraph' });
$('local').classList.toggle('on', local);
window.resize = function () { W = innerWidth; H = innerHeight; cv.width = W * devicePixelRatio; cv.height = H * devicePixelRatio; draw(); };
window.ensureInitialFocus = function () { for (let i = 0; i < 200 && alpha > 0.02; i++) tick(); if (focus) { sel = focus; center(focus); } else fit(); };
window.selectNode = function (id) { const n = find(id); if (!n) return; choose(n); center(n); };
addEventListener('resize', window.resize);
window.resize(); window.ensureInitialFocus(); loop();
</script></body></html>
""";
}
