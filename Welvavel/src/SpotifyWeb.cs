/*
 * Runs Spotify account and playback operations as JavaScript inside the docked browser page at the
 * Spotify home address. Each public method builds a script body, embeds caller values as JSON
 * literals, and hands it to RunAsync. RunAsync wraps the body with shared page helpers: a token
 * wait, a retrying fetch, an operation-hash scan, a GraphQL call, a player-state fetch and a
 * device command. It waits for the script's JSON result, and renewable failures get one second
 * attempt. The page globals __welvavelTok, __welvavelHdr and __welvavelCs are only read here. The
 * hash cache, the scanned-URL set and the wake list persist on window between calls.
 */
using System.Text.Json;

namespace Welvavel;

/// <summary>
/// Spotify ile konuşur: alt ekrandaki tarayıcı oturumu üzerinden (open.spotify.com'un kendi GraphQL ve cihaz
/// uçları; hepsi sayfanın oturum anahtarı ve başlıklarıyla). Oturum hazır değilse ya da işlem kodu bulunamazsa
/// (PersistedQueryNotFound) işlem bir kez yenilenerek denenir.
/// </summary>
static class SpotifyWeb
{
    /// <summary>
    /// Every script is run against this page, because the helpers rely on the token, the headers
    /// and the loaded player scripts that live there.
    /// </summary>
    const string Home = "https://open.spotify.com/";

    /// <summary>Oynatıcının yanıtlarından şarkı bilgisini çıkaran ortak yardımcılar.</summary>
    const string MapTrack = @"const img = s => { const a = (s && s.sources) || []; return (a.find(x => x.width && x.width <= 300 && x.width >= 64) || a[a.length - 1] || a[0] || {}).url || ''; };
const tr = (d, uri) => d && uri && { uri, id: uri.split(':').pop(), name: d.name || '', artist: ((d.artists && d.artists.items) || []).map(a => a.profile && a.profile.name).filter(Boolean).join(', '),
  img: img((d.albumOfTrack && d.albumOfTrack.coverArt) || d.coverArt), ms: (d.duration || d.trackDuration || {}).totalMilliseconds || 0, type: 'track' };
const local = uri => { const p = uri.split(':').map(x => { try { return decodeURIComponent(x.replace(/\+/g, ' ')); } catch { return x; } });
  return { uri, id: '', name: p[4] || '', artist: p[2] || '', img: '', ms: (+p[5] || 0) * 1000, type: 'local' }; };";

    /// <summary>Verilen gövdeyi sayfada çalıştırır ve sonucunu yoklayarak bekler; oturum henüz hazır değilse,
    /// işlem kodu bulunamadıysa ya da sunucu geçici bir hata verdiyse sayfa yenilenip bir kez daha denenir.</summary>
    static async Task<JsonElement> RunAsync(DockForm dock, string body, int seconds = 30)
    {
        // The loop has no exit condition and leaves only by return or throw. Only attempt 0 may
        // set renew, so a body runs at most twice. The second failure always throws.
        for (int attempt = 0; ; attempt++)
        {
            // A fresh key per attempt gives each run its own result slot on window. A slot left by
            // a timed-out first attempt therefore can't be mistaken for the second attempt's
            // result, and concurrent calls don't collide.
            var key = "__dv" + Guid.NewGuid().ToString("N");
            // The script is meant to be evaluated repeatedly. The first evaluation creates the
            // slot with done false and starts the async job. Later evaluations return null until
            // done is set, then return the stored JSON string and delete the slot. sleep registers
            // a check function on __welvavelWake besides its setTimeout. Every evaluation filters
            // that list and resolves sleeps whose due time has passed, so a throttled timer can't
            // hold a wait open for long. The body runs inside an async function so it can await
            // and return. An undefined result is stored as null.
            var js = $@"(() => {{
  const k = '{key}';
  // ekran dışındaki sayfada tarayıcı zamanlayıcıları kısar (bir bekleyiş dakikalar sürebiliyor): her yoklamada
  // süresi dolmuş bekleyişler de uyandırılır
  if (window.__welvavelWake) window.__welvavelWake = window.__welvavelWake.filter(f => !f());
  if (!window[k]) {{
    window[k] = {{ done: false }};
    (async () => {{
      const H = () => window.__welvavelHdr || {{}};
      const sleep = ms => new Promise(r => {{ const due = Date.now() + ms; let done = false; const f = () => {{ if (done) return true; if (Date.now() < due) return false; done = true; r(); return true; }};
        (window.__welvavelWake = window.__welvavelWake || []).push(f); setTimeout(() => {{ if (!done) {{ done = true; r(); }} }}, ms); }});
      const t0 = Date.now();
      while (!(window.__welvavelTok && H()['client-token']) && Date.now() - t0 < 15000) await sleep(200);
      if (!window.__welvavelTok || !H()['client-token']) throw new Error('notoken');
      const base = () => ({{ authorization: window.__welvavelTok, 'client-token': H()['client-token'], 'spotify-app-version': H()['spotify-app-version'] || '', 'app-platform': H()['app-platform'] || 'WebPlayer' }});
      // Spotify'ın sunucusu arada bir 5xx verir ya da bağlantı kopar: bir kez daha denenir. Hata, hangi işte
      // olduğuyla yazılır (ör. http500:libraryV3)
      // ekleme, kaldırma ve çalma yeniden denenmez (sunucu yapıp hata vermiş olabilir: şarkı iki kez eklenmesin)
      const call = async (url, init, tag) => {{
        const again = !/^(add|remove|play)/.test(tag);
        for (let i = 0; ; i++) {{
          let r;
          try {{ r = await fetch(url, init); }} catch {{ if (again && i < 1) {{ await sleep(700); continue; }} throw new Error('net:' + tag); }}
          if (r.status >= 500 && again && i < 1) {{ await sleep(700); continue; }}
          if (!r.ok) throw new Error('http' + r.status + ':' + tag);
          return r;
        }}
      }};
      // GraphQL işlemlerinin kodları oynatıcının yüklü dosyalarında: ""ad"",""query|mutation"",""sha256"". Daha önce
      // bakılmamış dosyalar taranır; aranan işlem yoksa (sonradan yüklenen bir parçadaysa) bir kez daha bakılır
      const scan = async () => {{
        const seen = window.__welvavelSeen = window.__welvavelSeen || new Set(), ops = window.__welvavelOps = window.__welvavelOps || {{}};
        const urls = [...performance.getEntriesByType('resource').map(e => e.name), ...[...document.scripts].map(s => s.src)]
          .filter(u => u && !seen.has(u) && /\.js(\?|$)/.test(u) && /spotifycdn\.com|open\.spotify\.com/.test(u));
        for (const u of new Set(urls)) {{
          seen.add(u);
          try {{ const t = await (await fetch(u)).text(); for (const m of t.matchAll(/""([A-Za-z0-9]+)"",""(?:query|mutation)"",""([0-9a-f]{{64}})""/g)) ops[m[1]] = m[2]; }}
          catch {{ seen.delete(u); }}
        }}
      }};
      if (!window.__welvavelOps || !Object.keys(window.__welvavelOps).length) await scan();
      const gql = async (op, variables) => {{
        let hash = window.__welvavelOps[op];
        if (!hash) {{ await scan(); hash = window.__welvavelOps[op]; }}
        if (!hash) throw new Error('noop:' + op);
        const r = await call('https://api-partner.spotify.com/pathfinder/v2/query', {{ method: 'POST',
          headers: {{ ...base(), 'content-type': 'application/json;charset=UTF-8', accept: 'application/json' }},
          body: JSON.stringify({{ variables, operationName: op, extensions: {{ persistedQuery: {{ version: 1, sha256Hash: hash }} }} }}) }}, op);
        const j = await r.json().catch(() => null);
        if (!j || !j.data) throw new Error('gql:' + op + ':' + String(j && j.errors && j.errors[0] && j.errors[0].message || '').slice(0, 80));
        return j.data;
      }};
      // hesaba ait yanıt (me): girişten hemen sonra sayfa bir süre girişsiz oturumun anahtarıyla kalır, me boş gelir
      const who = d => {{ if (!d || !d.me) throw new Error('anon'); return d.me; }};
      // çalma durumu: oynatıcının cihaz kaydı isteği yeniden gönderilir (çalan şarkı, sıra, cihazlar); oturum
      // anahtarı o anki olur (kaydedilen istekteki bir saat sonra eskir)
      const cluster = async () => {{
        // oynatıcı cihazını sayfa açıldıktan birkaç saniye sonra kaydeder
        for (let i = 0; i < 50 && !window.__welvavelCs; i++) await sleep(200);
        const c = window.__welvavelCs;
        if (!c) throw new Error('nostate');
        const r = await call(c.url, {{ method: 'PUT', headers: {{ ...c.headers, ...base() }}, body: c.body }}, 'state');
        return await r.json();
      }};
      const command = async (to, cmd) => {{
        const c = window.__welvavelCs;
        if (!c) throw new Error('nostate');
        const u = new URL(c.url), id = u.pathname.split('/').pop(), bare = id.replace(/^hobs_/, '');
        const send = from => fetch(u.origin + '/connect-state/v1/player/command/from/' + encodeURIComponent(from) + '/to/' + encodeURIComponent(to), {{ method: 'POST',
          headers: {{ ...base(), 'content-type': 'application/json' }}, body: JSON.stringify({{ command: cmd }}) }});
        let r;
        try {{ r = await send(bare); }} catch {{ throw new Error('net:play'); }}
        // gönderen kimliği tanınmadıysa (400/404) komut uygulanmamıştır: kayıttaki biçimiyle bir kez daha
        if ((r.status === 400 || r.status === 404) && bare !== id) {{ try {{ r = await send(id); }} catch {{ throw new Error('net:play'); }} }}
        if (!r.ok) throw new Error('http' + r.status + ':play');
        return true;
      }};
      return await (async () => {{ {body} }})();
    }})().then(v => {{ window[k].out = JSON.stringify({{ ok: true, v: v === undefined ? null : v }}); }},
              e => {{ window[k].out = JSON.stringify({{ ok: false, e: String(e && e.message || e) }}); }})
      .finally(() => {{ window[k].done = true; }});
  }}
  if (!window[k].done) return null;
  const o = window[k].out; delete window[k]; return o;
}})()";

            // The first attempt uses WebScrape.EvalAsync and the retry uses WebScrape.RunAsync
            // with a false flag. Both get the same timeout, and a null result from either is
            // treated as a timeout.
            var json = attempt == 0
                ? await WebScrape.EvalAsync(dock, Home, js, TimeSpan.FromSeconds(seconds))
                : await WebScrape.RunAsync(dock, Home, js, TimeSpan.FromSeconds(seconds), false);
            // A timeout is never renewed, even on attempt 0, so a slow first run ends the call.
            if (json == null)
            {
                Log.Write("spotify", $"web: zaman aşımı ({seconds} sn)");
                throw new SpotifyError("timeout");
            }

            // The script only ever stores {ok:true,v} or {ok:false,e}, so these are the only
            // shapes read. v is cloned because the document is disposed when this iteration ends.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.GetProperty("ok").GetBoolean())
                return root.GetProperty("v").Clone();

            // Error strings come from the helpers: 'net:tag' and 'http<status>:tag' from fetches,
            // 'noop:op' for an unknown operation, and 'gql:op:message' with the message cut to 80
            // characters. Bare 'notoken', 'nostate' and 'anon' come from the session checks, and
            // bodies add their own codes such as 'nouid', 'noplay', 'local' or 'nodevice'.
            // Example: 'http500:libraryV3'.
            var err = root.GetProperty("e").GetString() ?? "failed";
            // ekleme, kaldırma ve çalma bağlantı hatasında yenilenmez (sunucu işi yapmış olabilir)
            bool repeatable = !err.Contains(":add") && !err.Contains(":remove") && !err.Contains(":play");
            // Renewal covers a session not ready yet (401, no token, no player registration,
            // anonymous 'me') and an operation hash not found. It also covers transient network or
            // 5xx errors, but only for repeatable tags. A 'gql:' error is renewed only if its
            // message mentions PersistedQuery. Example: 'http503:fetchPlaylist' renews, but
            // 'http503:addToPlaylist' contains ':add' and does not. 'net:play' from a device
            // command contains ':play', so it is thrown at once.
            bool renew = attempt == 0
                && (err.StartsWith("http401") || err is "notoken" or "nostate" or "anon"
                    || err.StartsWith("noop:")
                    || repeatable && (err.StartsWith("net:") || err.StartsWith("http5"))
                    || err.Contains("PersistedQuery", StringComparison.OrdinalIgnoreCase));
            // Errors that aren't renewable, and any failure on the second attempt, are logged and
            // thrown as SpotifyError carrying the same string as its Code.
            if (!renew)
            {
                Log.Write("spotify", "web: " + err);
                throw new SpotifyError(err);
            }
            // After logging, the loop starts attempt 1 with a new key and a freshly built script.
            Log.Write("spotify", "oturum yenileniyor (" + err + ")");
        }
    }

    /// <summary>Hesabın adı ve çalma listeleri (beğenilenler başta).</summary>
    public static Task<JsonElement> ListsAsync(DockForm dock) =>
        RunAsync(dock, MapTrack + @"const prof = await gql('profileAttributes', {});
const me = who(prof).profile || {};
const out = [];
for (let off = 0, total = 1; off < total && off < 400; off += 50) {
  const L = who(await gql('libraryV3', { filters: ['Playlists'], order: null, textFilter: '', features: ['LIKED_SONGS'], limit: 50, offset: off,
    flatten: true, expandedFolders: [], folderUri: null, includeFoldersWhenFlattening: false })).libraryV3;
  total = L.totalCount || 0;
  for (const it of L.items || []) {
    const x = it.item && it.item.data, uri = it.item && it.item._uri;
    if (!x || !uri) continue;
    if (x.__typename === 'PseudoPlaylist' && /collection:tracks$/.test(uri))
      out.unshift({ id: 'liked', uri: me.username ? 'spotify:user:' + me.username + ':collection' : uri, name: '', liked: true, img: '', mine: true, n: x.count || 0 });
    else if (x.__typename === 'Playlist')
      out.push({ id: uri.split(':').pop(), uri, name: x.name || '', img: img(x.images && x.images.items && x.images.items[0]),
        mine: !!(x.currentUserCapabilities && x.currentUserCapabilities.canEditItems), n: null, owner: (x.ownerV2 && x.ownerV2.data && x.ownerV2.data.name) || '' });
  }
  if (!(L.items || []).length) break;
}
return { me: me.name || me.username || '', lists: out };", 30);

    /// <summary>Bir listenin şarkıları, eklenme zamanına göre sıralı (en çok 500).</summary>
    public static Task<JsonElement> TracksAsync(DockForm dock, string id, string order)
    {
        // Serializing the id turns any characters into a valid JS string literal, so the value
        // can't break out of the script text.
        var idJson = JsonSerializer.Serialize(id);
        // Only "old" is kept as given; every other value, including null, becomes "new".
        var orderJson = JsonSerializer.Serialize(order == "old" ? "old" : "new");
        // The liked list is paged through fetchLibraryTracks 50 at a time, and playlists through
        // fetchPlaylist 100 at a time. Playlist local files are skipped, and playlist items keep
        // their uid for removal. tr takes the id from the last URI segment, joins the artist names
        // and prefers a cover 64 to 300 wide. Each track gets its added time (0 if unparseable)
        // and its arrival index. At most 500 tracks are read. Example: a playlist with 1200 tracks
        // in "new" order starts at 700 and reads five pages of 100. Sorting is by time with ties
        // kept in arrival order, and both are reversed for "new".
        return RunAsync(dock, MapTrack + $@"const id = {idJson}, order = {orderJson}, liked = id === 'liked', step = liked ? 50 : 100, MAX = 500;
const page = async (off, limit) => liked
  ? who(await gql('fetchLibraryTracks', {{ offset: off, limit }})).library.tracks
  : (await gql('fetchPlaylist', {{ uri: 'spotify:playlist:' + id, offset: off, limit, enableWatchFeedEntrypoint: false }})).playlistV2.content;
const time = x => {{ const t = Date.parse((x && x.addedAt && x.addedAt.isoString) || ''); return isNaN(t) ? 0 : t; }};
const out = [];
const add = items => {{
  for (const x of items || []) {{
    let t = null;
    if (liked) t = x.track && tr(x.track.data, x.track._uri);
    else {{ const d = x.itemV2 && x.itemV2.data; t = d && d.uri && !d.uri.startsWith('spotify:local') && tr(d, d.uri); if (t) t.uid = x.uid || ''; }}
    if (t) {{ t.at = time(x); t.i = out.length; out.push(t); }}
  }}
}};
const first = await page(0, step);
const total = first.totalCount || 0;
const start = total > MAX && (liked ? order === 'old' : order === 'new') ? total - MAX : 0;
if (start === 0) add(first.items);
for (let off = start || step; off < total && off < start + MAX; off += step) {{
  const P = await page(off, Math.min(step, start + MAX - off));
  if (!(P.items || []).length) break;
  add(P.items);
}}
// aynı anda eklenenler listedeki sırasıyla (önce en yenide ters)
const dir = order === 'new' ? -1 : 1;
out.sort((a, b) => dir * ((a.at - b.at) || (a.i - b.i)));
return out;", 30);
    }

    /// <summary>Şarkıyı listeden (ya da beğenilenlerden) kaldırır.</summary>
    public static Task<JsonElement> RemoveAsync(DockForm dock, string id, string uri, string uid)
    {
        // All three values go in as one object literal, so a null uid arrives as JS null.
        var args = JsonSerializer.Serialize(new { id, uri, uid });
        // Liked songs are removed by track URI. A playlist entry needs its uid from TracksAsync,
        // and the script throws 'nouid' without it. Remove operations are neither retried in fetch
        // nor renewed, so a failure is reported rather than repeated.
        return RunAsync(dock, "const a = " + args + @";
if (a.id === 'liked') { await gql('removeFromLibrary', { libraryItemUris: [a.uri] }); return true; }
if (!a.uid) throw new Error('nouid');
await gql('removeFromPlaylist', { playlistUri: 'spotify:playlist:' + a.id, uids: [a.uid] });
return true;", 30);
    }

    /// <summary>Çalan şarkı ve sıradaki şarkılar (en çok 40).</summary>
    public static Task<JsonElement> QueueAsync(DockForm dock) =>
        RunAsync(dock, MapTrack + @"const ps = (await cluster()).player_state || {};
const cur = ps.track && ps.track.uri;
const next = (ps.next_tracks || []).map(x => x.uri).filter(u => u && /^spotify:(track|local|episode):/.test(u)).slice(0, 40);
const real = [...new Set([cur, ...next].filter(u => u && u.startsWith('spotify:track:')))];
const meta = {};
for (let i = 0; i < real.length; i += 50) {
  const part = real.slice(i, i + 50), d = await gql('decorateContextTracks', { uris: part });
  (d.tracks || []).forEach((t, n) => { if (t && t.name) meta[t.uri || part[n]] = t; });
}
const one = u => !u ? null : u.startsWith('spotify:local:') ? local(u) : meta[u] ? tr(meta[u], u) : null;
return { current: one(cur), queue: next.map(one).filter(Boolean) };", 30);

    /// <summary>Çalan şarkıyı listeye (ya da beğenilenlere) ekler; zaten varsa eklemez.</summary>
    public static Task<JsonElement> AddAsync(DockForm dock, string id)
    {
        // The playlist id, or 'liked', is embedded as a JSON string literal.
        var idJson = JsonSerializer.Serialize(id);
        // Reads the current track from the player state. It throws 'noplay' if nothing is playing
        // and 'local' for anything other than a track or episode. The name lookup is best effort
        // and stays empty on failure. For liked songs, areEntitiesInLibrary decides the duplicate.
        // For a playlist, entries are scanned 100 at a time up to 3000 before appending to the
        // bottom. The result is always {dup, name}.
        return RunAsync(dock, "const id = " + idJson + @";
const ps = (await cluster()).player_state || {};
const uri = ps.track && ps.track.uri;
if (!uri) throw new Error('noplay');
if (!uri.startsWith('spotify:track:') && !uri.startsWith('spotify:episode:')) throw new Error('local');
let name = '';
try { const d = await gql('decorateContextTracks', { uris: [uri] }); name = (d.tracks && d.tracks[0] && d.tracks[0].name) || ''; } catch { }
if (id === 'liked') {
  const l = await gql('areEntitiesInLibrary', { uris: [uri] });
  if (l.lookup && l.lookup[0] && l.lookup[0].data && l.lookup[0].data.saved) return { dup: true, name };
  await gql('addToLibrary', { libraryItemUris: [uri], interactionId: null });
  return { dup: false, name };
}
const list = 'spotify:playlist:' + id;
for (let off = 0, total = 1; off < total && off < 3000; off += 100) {
  const C = (await gql('fetchPlaylist', { uri: list, offset: off, limit: 100, enableWatchFeedEntrypoint: false })).playlistV2.content;
  total = C.totalCount || 0;
  if ((C.items || []).some(x => x.itemV2 && x.itemV2.data && x.itemV2.data.uri === uri)) return { dup: true, name };
  if (!(C.items || []).length) break;
}
await gql('addToPlaylist', { playlistUri: list, playlistItemUris: [uri], newPosition: { moveType: 'BOTTOM_OF_PLAYLIST', fromUid: null }, interactionId: null });
return { dup: false, name };", 30);
    }

    /// <summary>Çalan şarkı: yeri, çalıp çalmadığı, süresi, adı, sanatçısı, kapağı ve albümü.</summary>
    public static Task<JsonElement> NowAsync(DockForm dock) =>
        RunAsync(dock, MapTrack + @"const ps = (await cluster()).player_state || {};
const uri = ps.track && ps.track.uri;
if (!uri) return { uri: '' };
const playing = !!ps.is_playing && !ps.is_paused;
const at = +ps.timestamp || Date.now(), p0 = +ps.position_as_of_timestamp || 0;
const ms = Math.max(0, playing ? p0 + (Date.now() - at) : p0);
// ad, kapak ve albüm önce cihaz durumunun kendisinden: oynatıcının sorgusu ilk açılışta işlem kodlarını taradığı için
// 10-20 sn sürebiliyor, birlikte dinlemeye katılan o sırada ""cevap vermedi"" sanıyordu
const md = (ps.track && ps.track.metadata) || {};
const imgOf = u => { const m = /^spotify:image:([A-Za-z0-9]+)$/.exec(u || ''); return m ? 'https://i.scdn.co/image/' + m[1] : ''; };
let name = String(md.title || ''), artist = String(md.artist_name || ''), cover = imgOf(md.image_url) || imgOf(md.image_large_url) || imgOf(md.image_small_url);
let album = /^spotify:album:[A-Za-z0-9]{22}$/.test(md.album_uri || '') ? md.album_uri : '', dur = +ps.duration || 0;
// ad yoksa her zaman; yalnızca sanatçı eksikse işlem kodları zaten hazırsa (sorgu o zaman hızlı) oynatıcıdan tamamlanır
if ((!name || (!artist && window.__welvavelOps && Object.keys(window.__welvavelOps).length)) && /^spotify:(track|episode):/.test(uri)) {
  try {
    const d = await gql('decorateContextTracks', { uris: [uri] }); const t = d.tracks && d.tracks[0];
    if (t && t.name) { const meta = tr(t, uri); name = name || meta.name; artist = artist || meta.artist; cover = cover || meta.img; dur = dur || meta.ms; album = album || (t.albumOfTrack && t.albumOfTrack.uri) || ''; }
  } catch { }
}
return { uri, ms, play: playing, dur, name, artist, img: cover, album };", 35);

    /// <summary>Birlikte dinle: kullanıcının cihazını verilen şarkıya, yere ve çalma durumuna getirir; sonucu
    /// (ya da hata kodunu) döner.</summary>
    public static async Task<string> SyncAsync(DockForm dock, string uri, long ms, bool play, string album = "")
    {
        // The request time is sent along so the page can add the time spent before the command
        // goes out. Example: ms 60000 with play true, sent 1500 ms later, seeks to 61500. A paused
        // target keeps 60000.
        var want = JsonSerializer.Serialize(new { uri, ms, play, album, at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        // The machine name is matched case-insensitively against device names, to prefer this
        // computer when no device is active.
        var pc = JsonSerializer.Serialize(Environment.MachineName);
        try
        {
            // Devices that can play are considered, excluding any named like a web player. The
            // choice falls to the active one, then a name match, then a COMPUTER type, then the
            // first. For a different track, the album context is tried first (given, or looked up
            // for tracks) with skip_to, then the bare track. After each attempt the state is
            // checked six times at 700 ms, about 4.2 s. A match returns 'play'; otherwise the
            // result is 'nochange'. For the same track, the script seeks only if the position is
            // more than 2500 ms off, then resumes or pauses to match.
            var res = await RunAsync(dock, $@"const want = {want}, pc = {pc}, t0 = want.at || Date.now();
const cl = await cluster();
const ps = cl.player_state || {{}};
const devs = Object.entries(cl.devices || {{}}).map(([id, d]) => ({{ id, ...d }})).filter(d => d.capabilities && d.capabilities.can_be_player && !/web player/i.test(d.name || ''));
const dev = devs.find(d => d.id === cl.active_device_id) || devs.find(d => (d.name || '').toLowerCase() === pc.toLowerCase()) || devs.find(d => d.device_type === 'COMPUTER') || devs[0];
if (!dev) throw new Error('nodevice');
const name = String(dev.name || dev.device_type || '').slice(0, 40);
const log = () => ({{ command_id: [...crypto.getRandomValues(new Uint8Array(16))].map(b => b.toString(16).padStart(2, '0')).join('') }});
// istek sürerken çalan şarkı ilerler: komut gittiği anın yeri
const at = () => Math.max(0, Math.round(want.ms + (want.play ? Date.now() - t0 : 0)));
const cur = ps.track && ps.track.uri;
const playing = !!ps.is_playing && !ps.is_paused;
if (cur !== want.uri) {{
  // web oynatıcının yaptığı gibi şarkının albümünün içinden (sonra albümün devamı gelir); olmazsa şarkının kendisi
  // albüm başlatandan geldiyse sorgu yapılmaz (soğuk sayfada sorgu 10-20 sn sürebiliyor)
  let album = /^spotify:album:[A-Za-z0-9]{{22}}$/.test(want.album || '') ? want.album : '';
  if (!album && want.uri.startsWith('spotify:track:')) {{
    try {{ const d = await gql('decorateContextTracks', {{ uris: [want.uri] }}); const t = d.tracks && d.tracks[0]; album = (t && t.albumOfTrack && t.albumOfTrack.uri) || ''; }} catch {{ }}
  }}
  for (const ctx of album ? [album, want.uri] : [want.uri]) {{
    await command(dev.id, {{
      context: {{ uri: ctx, url: 'context://' + ctx, metadata: {{}} }},
      play_origin: {{ feature_identifier: 'welvavel_rooms', feature_version: (window.__welvavelHdr || {{}})['spotify-app-version'] || '', referrer_identifier: 'welvavel_rooms' }},
      options: {{ license: '', skip_to: ctx === want.uri ? {{}} : {{ track_uri: want.uri }}, seek_to: at(), initially_paused: !want.play, player_options_override: {{}} }},
      logging_params: log(), endpoint: 'play',
    }});
    for (let i = 0; i < 6; i++) {{
      await sleep(700);
      const s = (await cluster()).player_state || {{}};
      if (s.track && s.track.uri === want.uri) return {{ r: 'play', dev: name, ctx: ctx === want.uri ? 'track' : 'album' }};
    }}
  }}
  return {{ r: 'nochange', dev: name }};
}}
const ts = +ps.timestamp || Date.now(), pos = playing ? (+ps.position_as_of_timestamp || 0) + (Date.now() - ts) : (+ps.position_as_of_timestamp || 0);
let did = '';
if (Math.abs(pos - at()) > 2500) {{ await command(dev.id, {{ value: at(), endpoint: 'seek_to', logging_params: log() }}); did += 'seek '; }}
if (want.play && !playing) {{ await command(dev.id, {{ endpoint: 'resume', logging_params: log() }}); did += 'resume '; }}
if (!want.play && playing) {{ await command(dev.id, {{ endpoint: 'pause', logging_params: log() }}); did += 'pause '; }}
return {{ r: 'ok', dev: name, did: did.trim() }};", 40);
            // A missing or empty r counts as "ok".
            var r = Json.Str(res, "r");
            var result = string.IsNullOrEmpty(r) ? "ok" : r;
            // Only results other than ok, or syncs that actually sent a seek, resume or pause, are
            // logged, so routine no-op syncs stay quiet. The Replace collapses the double space
            // left by an empty ctx or did.
            if (result != "ok" || Json.Str(res, "did").Length > 0)
                Log.Write("spotify", $"birlikte dinle: {result} {Json.Str(res, "ctx")} {Json.Str(res, "did")} → {Json.Str(res, "dev")}".Replace("  ", " "));
            return result;
        }
        catch (SpotifyError e)
        {
            // Failures become the returned code instead of an exception, so callers branch on the
            // string. Examples are "nodevice", "timeout" and "net:play".
            Log.Write("spotify", "birlikte dinle eşitlenemedi: " + e.Code);
            return e.Code;
        }
    }

    /// <summary>Bir albümü ya da listeyi baştan çaldırır; "ok" ya da hata kodu döner.</summary>
    public static async Task<string> PlayContextAsync(DockForm dock, string ctxUri)
    {
        var ctx = JsonSerializer.Serialize(ctxUri);
        var pc = JsonSerializer.Serialize(Environment.MachineName);
        try
        {
            // Device selection matches SyncAsync. An empty skip_to and no seek start the context
            // from its beginning. The script's return value is ignored; reaching the next line
            // means success.
            await RunAsync(dock, $@"const ctx = {ctx}, pc = {pc};
const cl = await cluster();
const devs = Object.entries(cl.devices || {{}}).map(([id, d]) => ({{ id, ...d }})).filter(d => d.capabilities && d.capabilities.can_be_player && !/web player/i.test(d.name || ''));
const dev = devs.find(d => d.id === cl.active_device_id) || devs.find(d => (d.name || '').toLowerCase() === pc.toLowerCase()) || devs.find(d => d.device_type === 'COMPUTER') || devs[0];
if (!dev) throw new Error('nodevice');
await command(dev.id, {{
  context: {{ uri: ctx, url: 'context://' + ctx, metadata: {{}} }},
  play_origin: {{ feature_identifier: 'welvavel_rooms', feature_version: (window.__welvavelHdr || {{}})['spotify-app-version'] || '', referrer_identifier: 'welvavel_rooms' }},
  options: {{ license: '', skip_to: {{}}, player_options_override: {{}} }},
  logging_params: {{ command_id: [...crypto.getRandomValues(new Uint8Array(16))].map(b => b.toString(16).padStart(2, '0')).join('') }},
  endpoint: 'play',
}});
return true;", 40);
            return "ok";
        }
        catch (SpotifyError e)
        {
            // The error code is returned as is, so the caller sees the same codes as SyncAsync,
            // such as "nodevice".
            Log.Write("spotify", "bağlantı çalınamadı: " + e.Code);
            return e.Code;
        }
    }

    /// <summary>Şarkıyı (bir listenin içinden ya da tek başına) kullanıcının cihazında çaldırır.</summary>
    public static async Task<bool> PlayAsync(DockForm dock, string context, string uri)
    {
        // context may be empty, in which case the track URI alone is played.
        var contextJson = JsonSerializer.Serialize(context);
        var uriJson = JsonSerializer.Serialize(uri);
        var pc = JsonSerializer.Serialize(Environment.MachineName);
        try
        {
            // Device selection matches SyncAsync. With a context, the context is played with
            // skip_to pointing at the track; without one, the track URI is the context and skip_to
            // is empty. The play origin here names the playlist feature rather than the rooms
            // feature used by the sync and context calls.
            var res = await RunAsync(dock, $@"const context = {contextJson}, uri = {uriJson}, pc = {pc};
const cl = await cluster();
const devs = Object.entries(cl.devices || {{}}).map(([id, d]) => ({{ id, ...d }})).filter(d => d.capabilities && d.capabilities.can_be_player && !/web player/i.test(d.name || ''));
const dev = devs.find(d => d.id === cl.active_device_id) || devs.find(d => (d.name || '').toLowerCase() === pc.toLowerCase()) || devs.find(d => d.device_type === 'COMPUTER') || devs[0];
if (!dev) throw new Error('nodevice');
const ctx = context || uri;
await command(dev.id, {{
  context: {{ uri: ctx, url: 'context://' + ctx, metadata: {{}} }},
  play_origin: {{ feature_identifier: 'playlist', feature_version: (window.__welvavelHdr || {{}})['spotify-app-version'] || '', referrer_identifier: 'your_library' }},
  options: {{ license: '', skip_to: context ? {{ track_uri: uri }} : {{}}, player_options_override: {{}} }},
  logging_params: {{ command_id: [...crypto.getRandomValues(new Uint8Array(16))].map(b => b.toString(16).padStart(2, '0')).join('') }},
  endpoint: 'play',
}});
return true;", 30);
            // True only when the script returned JS true, which is the body's only successful
            // return.
            return res.ValueKind == JsonValueKind.True;
        }
        catch (SpotifyError e)
        {
            // The error code is logged but not returned: every failure collapses to false.
            Log.Write("spotify", "çalınamadı: " + e.Code);
            return false;
        }
    }

    /// <summary>
    /// Carries the short error code from the page script, or "timeout" from RunAsync, as both
    /// Message and Code.
    /// </summary>
    public sealed class SpotifyError : Exception
    {
        public SpotifyError(string code) : base(code)
        {
            Code = code;
        }

        /// <summary>
        /// Callers compare or show this value; SyncAsync and PlayContextAsync return it directly.
        /// </summary>
        public string Code { get; }
    }
}
