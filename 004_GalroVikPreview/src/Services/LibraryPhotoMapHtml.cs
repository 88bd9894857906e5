using System.Text.Json;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Views;

namespace GalroVik.Preview.Services;

/// <summary>
/// The Map tab's page: Leaflet (<c>leaflet.js</c>, <c>leaflet.css</c>) over the offline
/// <c>world-basemap.jpg</c>, all loaded from the folder the window maps. A pin's popup opens the
/// photo (<c>selectPhoto</c>) and asks for its thumbnail when it has none (<c>requestThumb</c>); the
/// window answers through <c>evtarelSetThumb(id, url)</c> or <c>evtarelThumbFailed(id)</c>.
/// </summary>
internal static class LibraryPhotoMapHtml
{
    /// <summary>
    /// Pins go into the page as JSON. dark picks the page colours. canGenerateThumbs decides
    /// whether opening a popup posts requestThumb for a pin that has no thumbnail.
    /// </summary>
    public static string Build(IReadOnlyList<PhotoMapPin> pins, bool dark, bool canGenerateThumbs)
    {
        // id is the relative path. The page sends it back in selectPhoto and requestThumb and
        // looks it up case-insensitively in evtarelSetThumb.
        var data = pins.Select(p => new
        {
            id = p.RelativePath,
            title = p.Title,
            lat = p.Lat,
            lon = p.Lon,
            place = p.PlaceName,
            thumb = p.ThumbRelativeUrl,
        });
        // The HUD text is serialized as a JS string literal and set through textContent, so it is
        // never parsed as HTML.
        var hud = pins.Count == 1
            ? LibraryStrings.Map_HudPhotosOne
            : LibraryStrings.Format(LibraryStrings.Map_HudPhotosMany, pins.Count);
        // The serializer escapes <, > and &, so the data cannot close the script element.
        return Page
            .Replace("__BG__", dark ? "#1a1d23" : "#f4f5f7")
            .Replace("__FG__", dark ? "#e6e8eb" : "#1f2328")
            .Replace("__PINS__", JsonSerializer.Serialize(data))
            .Replace("__THUMBS__", canGenerateThumbs ? "true" : "false")
            .Replace("__HUD__", JsonSerializer.Serialize(hud));
    }

    /// <summary>
    /// "__BG__cc" becomes for example "#1a1d23cc", the background colour with alpha cc, which makes
    /// the HUD translucent. After evtarelSetThumb replaces the popup content, popupopen is fired
    /// again to re-attach the click handlers to the new elements. With no pins the map shows a
    /// fixed world view. Otherwise the bounds are padded and capped at zoom 8, so one pin does not
    /// zoom to the maximum.
    /// </summary>
    private const string Page = """
<!DOCTYPE html>
<html><head><meta charset="utf-8">
<link rel="stylesheet" href="leaflet.css">
<script src="leaflet.js"></script>
<style>
html,body,#map{margin:0;height:100%;background:__BG__;color:__FG__;font:13px "Segoe UI",sans-serif}
#hud{position:absolute;z-index:1000;bottom:8px;left:10px;padding:2px 8px;border-radius:6px;background:__BG__cc}
.thumb{display:block;max-width:200px;max-height:200px;margin-top:6px;cursor:pointer}
.open{cursor:pointer;font-weight:600}
</style></head><body>
<div id="map"></div><div id="hud"></div>
<script>
const pins = __PINS__, canThumbs = __THUMBS__;
const post = m => { try { window.chrome.webview.postMessage(JSON.stringify(m)); } catch (e) {} };
document.getElementById('hud').textContent = __HUD__;
var map = L.map('map', { crs: L.CRS.EPSG4326, minZoom: 0, maxZoom: 12, worldCopyJump: false });
L.imageOverlay('world-basemap.jpg', [[-90, -180], [90, 180]]).addTo(map);
const byId = {}, failed = {};
function esc(s) { return String(s || '').replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' })[c]); }
function popupHtml(p) {
  let html = '<div class="open" data-id="' + esc(p.id) + '">' + esc(p.title) + '</div>';
  if (p.place) html += '<div>' + esc(p.place) + '</div>';
  if (p.thumb) html += '<img class="thumb" data-id="' + esc(p.id) + '" src="' + esc(p.thumb) + '">';
  return html;
}
for (const p of pins) {
  const m = L.circleMarker([p.lat, p.lon], { radius: 7, color: '#fff', weight: 2, fillColor: '#4f8cff', fillOpacity: 0.9 }).addTo(map);
  m.bindPopup(() => popupHtml(p));
  m.on('popupopen', () => { if (!p.thumb && canThumbs && !failed[p.id]) post({ type: 'requestThumb', id: p.id }); });
  byId[p.id.toLowerCase()] = { p, m };
}
map.on('popupopen', ev => {
  ev.popup.getElement().querySelectorAll('[data-id]').forEach(el => el.onclick = () => post({ type: 'selectPhoto', id: el.dataset.id }));
});
window.evtarelSetThumb = function (id, url) {
  const e = byId[String(id).toLowerCase()]; if (!e) return;
  e.p.thumb = url;
  if (e.m.isPopupOpen()) { e.m.setPopupContent(popupHtml(e.p)); map.fire('popupopen', { popup: e.m.getPopup() }); }
};
window.evtarelThumbFailed = function (id) { failed[id] = true; };
if (pins.length) map.fitBounds(L.latLngBounds(pins.map(p => [p.lat, p.lon])).pad(0.3), { maxZoom: 8 });
else map.fitBounds([[-60, -170], [75, 170]]);
</script></body></html>
""";
}
