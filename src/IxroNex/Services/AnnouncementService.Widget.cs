/*
 * Produces, as a string, a self-contained browser script that embeds a public announcements board
 * in a host page. The C# side serializes the API base address and embed key into JSON and puts it
 * into a JavaScript template in place of a placeholder token. Once loaded, the script finds its
 * container, adds a shared stylesheet once per page, fetches the board by embed key, and rebuilds
 * the whole container from a small state object on every change. Views are reported back to the
 * API with a POST, at most once per announcement per page load.
 */
using System.Text.Json;
using LandeLor.Interfaces;

namespace IxroNex.Services
{
    public partial class AnnouncementService : IAnnouncementService
    {
        /// <summary>
        /// Shared across calls. The camel-case policy makes the JSON keys match the cfg.apiBaseUrl
        /// and cfg.embedKey names the script reads. The anonymous type's properties are already
        /// camel-case, so here the policy leaves them unchanged.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Builds text only and makes no network calls itself. When the returned script runs in a
        /// browser, it sends a GET for the board, using the URL-encoded embed key, and a POST for
        /// each announcement counted as viewed. A null argument serializes as JSON null.
        /// </summary>
        public static string BuildWidgetJavascript(string apiBaseUrl, string embedKey)
        {
            // Example: apiBaseUrl "/base" and embedKey "k1" yield
            // {"apiBaseUrl":"/base","embedKey":"k1"}, which the script then holds as cfg.
            var config = JsonSerializer.Serialize(new { apiBaseUrl, embedKey }, JsonOptions);
            // The container is the element whose data-pelvavio-announcements attribute equals the
            // key, or else the element just before the script tag; if neither exists, the script
            // exits. render picks its output in this order: loading text while data is null, an
            // empty message when the search matches nothing, the selected announcement's detail,
            // then cards or list by displayMode. The files modal is added when filesFor is set.
            // List mode counts every visible item as viewed, while cards mode counts one only when
            // it is opened. fmtSize shows 500000 bytes as 488 KB and 3145728 as 3.0 MB.
            const string template = """
(function(){
  const cfg = __PELVAVIO_ANNOUNCEMENT_CONFIG__;
  const currentScript = document.currentScript;
  const root = document.querySelector('[data-pelvavio-announcements="'+cfg.embedKey+'"]') || (currentScript && currentScript.previousElementSibling);
  if (!root) return;
  const state = { data: null, selected: null, query: '', filesFor: null, viewed: new Set() };
  const cssId = 'pelvavio-announcements-style';
  if (!document.getElementById(cssId)) {
    const style = document.createElement('style');
    style.id = cssId;
    style.textContent = `
      .pelvavio-ann{font-family:Inter,ui-sans-serif,system-ui,-apple-system,BlinkMacSystemFont,"Segoe UI",sans-serif;color:#172033;background:#f7f8fb;border:1px solid #e2e7f0;border-radius:8px;overflow:hidden}
      .pelvavio-ann *{box-sizing:border-box}.pelvavio-ann__bar{display:flex;gap:12px;align-items:center;justify-content:space-between;padding:18px 20px;background:#fff;border-bottom:1px solid #e8edf5}
      .pelvavio-ann__title{font-size:20px;font-weight:750;margin:0;color:#111827}.pelvavio-ann__search{min-width:240px;max-width:360px;width:38%;border:1px solid #cfd7e6;border-radius:6px;padding:10px 12px;font-size:14px;outline:none}
      .pelvavio-ann__search:focus{border-color:#2563eb;box-shadow:0 0 0 3px rgba(37,99,235,.12)}.pelvavio-ann__body{padding:18px}.pelvavio-ann__empty{padding:30px;text-align:center;color:#64748b}
      .pelvavio-ann__list{display:grid;gap:16px}.pelvavio-ann__article{background:#fff;border:1px solid #e1e7f0;border-radius:8px;overflow:hidden}.pelvavio-ann__article-head{display:flex;justify-content:space-between;gap:12px;align-items:flex-start;padding:16px 18px;border-bottom:1px solid #edf1f7;background:#fbfcff}
      .pelvavio-ann__article-title{margin:0;font-size:18px;line-height:1.25;color:#0f172a}.pelvavio-ann__date{font-size:12px;color:#64748b;margin-top:4px}.pelvavio-ann__content{padding:18px;font-size:15px;line-height:1.65}.pelvavio-ann__content img{max-width:100%;height:auto;border-radius:6px}
      .pelvavio-ann__files-btn,.pelvavio-ann__back{border:1px solid #cfd7e6;background:#fff;border-radius:6px;padding:9px 11px;cursor:pointer;color:#1f2937;font-weight:650}.pelvavio-ann__files-btn:hover,.pelvavio-ann__back:hover{background:#f1f5f9}
      .pelvavio-ann__grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(220px,1fr));gap:16px}.pelvavio-ann__card{border:1px solid #e1e7f0;background:#fff;border-radius:8px;overflow:hidden;cursor:pointer;text-align:left;padding:0;box-shadow:0 10px 22px rgba(15,23,42,.06);transition:transform .15s ease,box-shadow .15s ease}
      .pelvavio-ann__card:hover{transform:translateY(-2px);box-shadow:0 16px 30px rgba(15,23,42,.10)}.pelvavio-ann__cover{width:100%;aspect-ratio:16/10;object-fit:cover;background:#e8edf5;display:block}.pelvavio-ann__card-body{padding:14px}.pelvavio-ann__card-title{font-size:16px;line-height:1.3;font-weight:750;color:#0f172a}
      .pelvavio-ann__modal-backdrop{position:fixed;inset:0;background:rgba(15,23,42,.45);z-index:2147483000;display:flex;align-items:center;justify-content:center;padding:20px}.pelvavio-ann__modal{background:#fff;border-radius:8px;width:min(680px,100%);max-height:80vh;overflow:auto;box-shadow:0 24px 70px rgba(15,23,42,.25)}
      .pelvavio-ann__modal-head{display:flex;justify-content:space-between;align-items:center;padding:16px 18px;border-bottom:1px solid #e8edf5}.pelvavio-ann__modal-title{font-weight:750;font-size:18px}.pelvavio-ann__close{border:0;background:#eef2f7;border-radius:6px;width:34px;height:34px;cursor:pointer;font-size:20px}
      .pelvavio-ann__file{display:flex;align-items:center;justify-content:space-between;gap:12px;padding:12px 18px;border-bottom:1px solid #edf1f7}.pelvavio-ann__file-name{font-weight:650;color:#111827;word-break:break-word}.pelvavio-ann__file-meta{font-size:12px;color:#64748b}.pelvavio-ann__file-actions{display:flex;gap:8px;flex-shrink:0}.pelvavio-ann__link{border:1px solid #cfd7e6;border-radius:6px;padding:8px 10px;color:#1d4ed8;text-decoration:none;font-weight:650}
      @media(max-width:640px){.pelvavio-ann__bar{display:block}.pelvavio-ann__search{width:100%;max-width:none;margin-top:12px}.pelvavio-ann__article-head{display:block}.pelvavio-ann__files-btn{margin-top:12px}.pelvavio-ann__file{display:block}.pelvavio-ann__file-actions{margin-top:10px}}
    `;
    document.head.appendChild(style);
  }
  const esc = (v) => String(v ?? '').replace(/[&<>"']/g, ch => ({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[ch]));
  const fmtDate = (v) => v ? new Date(v).toLocaleDateString('ro-RO', {year:'numeric', month:'short', day:'2-digit'}) : '';
  const fmtSize = (n) => !n ? '' : n < 1024*1024 ? Math.round(n/1024)+' KB' : (n/1024/1024).toFixed(1)+' MB';
  const visible = () => !state.query ? state.data.announcements : state.data.announcements.filter(a => (a.title+' '+a.contentHtml).toLowerCase().includes(state.query.toLowerCase()));
  const track = (id) => { if(state.viewed.has(id)) return; state.viewed.add(id); fetch(cfg.apiBaseUrl + '/api/AnnouncementPublic/announcements/' + id + '/view', {method:'POST'}).catch(()=>{}); };
  function render(){
    if (!state.data){root.innerHTML='<div class="pelvavio-ann"><div class="pelvavio-ann__empty">Se incarca anunturile...</div></div>';return;}
    let html = '<div class="pelvavio-ann"><div class="pelvavio-ann__bar"><h2 class="pelvavio-ann__title">'+esc(state.data.name)+'</h2>';
    if (state.data.allowSearch) html += '<input class="pelvavio-ann__search" placeholder="Cauta in anunturi" value="'+esc(state.query)+'">';
    html += '</div><div class="pelvavio-ann__body">';
    const items = visible();
    if (!items.length) html += '<div class="pelvavio-ann__empty">Nu exista anunturi de afisat.</div>';
    else if (state.selected) html += detail(state.selected);
    else html += state.data.displayMode === 'cards' ? cards(items) : list(items);
    html += '</div></div>';
    if (state.filesFor) html += modal(state.filesFor);
    root.innerHTML = html;
    bind();
  }
  function list(items){setTimeout(()=>items.forEach(a=>track(a.id)),0);return '<div class="pelvavio-ann__list">'+items.map(article).join('')+'</div>'}
  function article(a){return '<article class="pelvavio-ann__article"><div class="pelvavio-ann__article-head"><div><h3 class="pelvavio-ann__article-title">'+esc(a.title)+'</h3><div class="pelvavio-ann__date">'+esc(fmtDate(a.createdAt))+'</div></div>'+filesButton(a)+'</div><div class="pelvavio-ann__content">'+(a.contentHtml||'')+'</div></article>'}
  function cards(items){return '<div class="pelvavio-ann__grid">'+items.map(a => '<button class="pelvavio-ann__card" data-open="'+a.id+'">'+(a.cover?'<img class="pelvavio-ann__cover" src="'+esc(a.cover.previewUrl)+'" alt="">':'<span class="pelvavio-ann__cover"></span>')+'<span class="pelvavio-ann__card-body"><span class="pelvavio-ann__card-title">'+esc(a.title)+'</span><span class="pelvavio-ann__date">'+esc(fmtDate(a.createdAt))+'</span></span></button>').join('')+'</div>'}
  function detail(a){track(a.id);return '<button class="pelvavio-ann__back" data-back="1">Inapoi</button><div style="height:12px"></div>'+article(a)}
  function filesButton(a){return a.attachments&&a.attachments.length?'<button class="pelvavio-ann__files-btn" data-files="'+a.id+'">Fisiere ('+a.attachments.length+')</button>':''}
  function modal(a){return '<div class="pelvavio-ann__modal-backdrop" data-close="1"><div class="pelvavio-ann__modal" role="dialog" aria-modal="true"><div class="pelvavio-ann__modal-head"><div class="pelvavio-ann__modal-title">Fisiere atasate</div><button class="pelvavio-ann__close" data-close="1">x</button></div>'+a.attachments.map(f => '<div class="pelvavio-ann__file"><div><div class="pelvavio-ann__file-name">'+esc(f.fileName)+'</div><div class="pelvavio-ann__file-meta">'+esc(f.contentType||'fisier')+' '+esc(fmtSize(f.fileSize))+'</div></div><div class="pelvavio-ann__file-actions"><a class="pelvavio-ann__link" target="_blank" href="'+esc(f.previewUrl)+'">Vezi</a><a class="pelvavio-ann__link" href="'+esc(f.downloadUrl)+'">Descarca</a></div></div>').join('')+'</div></div>'}
  function bind(){
    const search = root.querySelector('.pelvavio-ann__search'); if(search) search.oninput = e => {state.query=e.target.value; const pos=e.target.selectionStart; render(); const s=root.querySelector('.pelvavio-ann__search'); if(s){s.focus(); s.setSelectionRange(pos,pos);}};
    root.querySelectorAll('[data-open]').forEach(x => x.onclick = () => {state.selected=state.data.announcements.find(a=>a.id==x.dataset.open); render();});
    root.querySelectorAll('[data-back]').forEach(x => x.onclick = () => {state.selected=null; render();});
    root.querySelectorAll('[data-files]').forEach(x => x.onclick = () => {state.filesFor=state.data.announcements.find(a=>a.id==x.dataset.files); render();});
    root.querySelectorAll('[data-close]').forEach(x => x.onclick = e => {if(e.target.dataset.close){state.filesFor=null; render();}});
  }
  fetch(cfg.apiBaseUrl + '/api/AnnouncementPublic/public/' + encodeURIComponent(cfg.embedKey))
    .then(r => r.ok ? r.json() : Promise.reject())
    .then(d => {state.data=d; render();})
    .catch(() => {root.innerHTML='<div class="pelvavio-ann"><div class="pelvavio-ann__empty">Anunturile nu pot fi incarcate momentan.</div></div>';});
  render();
})();
""";
            // The token occurs once, as the value assigned to cfg, so the JSON becomes a
            // JavaScript object literal there. Search lowercases both sides and matches title plus
            // the raw contentHtml, markup included. Each keystroke rebuilds the container, so the
            // handler refocuses the new input and restores the caret position saved before render.
            // The close handler checks the clicked element's own data-close, so clicks inside the
            // dialog that bubble up to the backdrop leave it open. Failed view POSTs are ignored,
            // and a non-OK board response replaces the loading text with an error message.
            return template.Replace("__PELVAVIO_ANNOUNCEMENT_CONFIG__", config);
        }
    }
}
