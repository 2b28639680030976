/*
 * Keeps the reader's settings and a per-user encrypted key on disk, turns pasted links into bare
 * video ids, and polls the relay service for live chat. Settings are checked on load, fall back to
 * defaults, and are written through a temporary file that then replaces the target. Listen checks
 * the id, token and base address before any request. It then loops: each response sets the next
 * cursor and wait, and each later page is handed to receive comment by comment. Transient failures
 * back off and retry up to four times, while access and format errors end the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace CylaVik.Reader {
/// <summary>
/// The constructor defaults give port 21946 and a fresh overlay id, so a missing or rejected file
/// still gives usable settings.
/// </summary>
internal sealed class ToolSettings {
    public Dictionary<string,string> Readings { get; set; }
    public string Video { get; set; }
    public int Port { get; set; }
    public string OverlayId { get; set; }
    public bool OverlayOn { get; set; }
    public ToolSettings() { Readings = new Dictionary<string,string>(); Video = ""; Port = 21946; OverlayId = Guid.NewGuid().ToString("N"); }
    /// <summary>
    /// Stored settings are returned only if the file is under 2 MiB, there are at most 512
    /// readings, keys are up to 220 chars, values are non-null and up to 80 chars, the port is 1024
    /// to 65535 and the overlay id is in N format. Any exception or failed bound returns defaults,
    /// never null.
    /// </summary>
    internal static ToolSettings Load(string dir) {
        try {
            string p = Path.Combine(dir,"comment-tools.json");
            if(File.Exists(p) && new FileInfo(p).Length<2097152) {
                ToolSettings s = Json.Codec().Deserialize<ToolSettings>(File.ReadAllText(p));
                Guid id;
                if(s!=null && s.Readings!=null && s.Readings.Count<=512 && Array.TrueForAll(new List<KeyValuePair<string,string>>(s.Readings).ToArray(),
                    delegate(KeyValuePair<string,string> k){return k.Key.Length<=220 && k.Value!=null && k.Value.Length<=80;}) &&
                    s.Port>=1024 && s.Port<=65535 && Guid.TryParseExact(s.OverlayId,"N",out id)) return s;
            }
        } catch(Exception) {}
        return new ToolSettings();
    }
    internal void Save(string dir) { Write(dir,"comment-tools.json",Encoding.UTF8.GetBytes(Json.Codec().Serialize(this))); }
    /// <summary>
    /// A crash mid-write leaves the old file intact. The finally deletes the temporary file only
    /// when writing or swapping failed; after a move it no longer exists.
    /// </summary>
    internal static void Write(string dir,string name,byte[] bytes) {
        Directory.CreateDirectory(dir); string path = Path.Combine(dir,name), temp = path + "."+Guid.NewGuid().ToString("N");
        try {
            File.WriteAllBytes(temp,bytes);
            if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
        } finally { File.Delete(temp); }
    }
    /// <summary>
    /// A missing file gives an empty string, while a file that cannot be decrypted for the current
    /// user makes Unprotect throw to the caller.
    /// </summary>
    internal static string GetKey(string dir) {
        string p = Path.Combine(dir,"youtube-key.bin"); if(!File.Exists(p)) return "";
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p),null,DataProtectionScope.CurrentUser));
    }
    /// <summary>
    /// An empty key deletes the stored file rather than encrypting nothing, which matches GetKey
    /// returning an empty string.
    /// </summary>
    internal static void SetKey(string dir,string key) {
        if(key.Length==0) { string p = Path.Combine(dir,"youtube-key.bin"); if(File.Exists(p)) File.Delete(p); return; }
        Write(dir,"youtube-key.bin",ProtectedData.Protect(Encoding.UTF8.GetBytes(key),null,DataProtectionScope.CurrentUser));
    }
}

internal sealed class YouTubeChat {
    static readonly Regex idPattern=new Regex("\\A[A-Za-z0-9_-]{11}\\z");
    /// <summary>
    /// A bare id is accepted as is. Otherwise the input must be an https link on the default port
    /// with no user info: youtu.be takes its single path segment, watch takes the v query value,
    /// and live or shorts take the second segment. The result must still match the id pattern, or
    /// null is returned.
    /// </summary>
    internal static string VideoId(string input) {
        input=(input??"").Trim(); if(idPattern.IsMatch(input)) return input; Uri u;
        if(!Uri.TryCreate(input,UriKind.Absolute,out u) || u.Scheme!="https" || u.UserInfo!="" || !u.IsDefaultPort) return null;
        string[] path = u.AbsolutePath.Trim('/').Split('/');
        string id = null;
        if(u.Host=="youtu.be" && path.Length==1) id=path[0];
        if(Array.IndexOf(new string[]{"youtube.com","www.youtube.com","m.youtube.com"},u.Host)>=0) {
            if(path.Length==1 && path[0]=="watch") id=HttpUtility.ParseQueryString(u.Query)["v"];
            if(path.Length==2 && (path[0]=="live" || path[0]=="shorts")) id=path[1];
        }
        return id!=null && idPattern.IsMatch(id)?id:null;
    }
    static string Value(Dictionary<string,object> map,string field) { return Json.Get(map,field) as string ?? ""; }
    // The access token is only sent to the known service host or a loopback address.
    static bool TrustedOrigin(Uri uri) {
        // Only a bare origin passes: path exactly "/", and no query, fragment or user info. Plain
        // http is allowed only for the three loopback host spellings.
        if(uri==null || !uri.IsAbsoluteUri || uri.UserInfo!="" || uri.PathAndQuery!="/" || uri.Fragment!="") return false;
        return (uri.Scheme=="https" && uri.Host=="mc.cylavik.jp" && uri.IsDefaultPort) ||
               (uri.Scheme=="http" && uri.IsLoopback && (uri.Host=="127.0.0.1" || uri.Host=="[::1]" || uri.Host=="localhost"));
    }
    /// <summary>
    /// Parse failures and non-object bodies both become InvalidDataException, so callers handle one
    /// exception type.
    /// </summary>
    static Dictionary<string,object> Decode(string body) {
        try { Dictionary<string,object> map=Json.Map(Json.Codec().DeserializeObject(body)); if(map!=null) return map; }
        catch(ArgumentException) {} catch(InvalidOperationException) {}
        throw new InvalidDataException("H3LIVEのコメント応答を読み取れませんでした。");
    }
    /// <summary>
    /// Rows are dropped if they are not objects, if the id is empty or over 512 chars, if the text
    /// is empty, or if seen.Accept rejects the id.
    /// </summary>
    static void Deliver(object row,ChatClient seen,Action<Comment> receive) {
        Dictionary<string,object> item=Json.Map(row); if(item==null) return;
        string id=Value(item,"id"), text=Json.Limit(Value(item,"text"),500);
        if(id.Length==0 || id.Length>512 || text.Length==0 || !seen.Accept(id,DateTime.UtcNow)) return;
        receive(new Comment{ Source="YouTube",Id=id,Name=Json.Limit(Json.Text(Value(item,"name"),"匿名"),100),
            ListenerId=Json.Limit(Value(item,"listenerId"),200),
            AvatarUrl=Json.Limit(Value(item,"avatarUrl"),3200),Text=text,Stamps=EmoteText.Parse(text,null)});
    }
    internal static async Task Listen(HttpClient http,string video,string access,Action<string> state,Action<Comment> receive,CancellationToken token,
        Func<int,CancellationToken,Task> pause=null,string slot=null) {
        if(video==null || !idPattern.IsMatch(video)) throw new InvalidDataException("公開ライブ配信のURLまたは動画IDを確認してください。");
        if(String.IsNullOrEmpty(access)) throw new ReaderAccessError("YouTube接続は準備中です。");
        // The bearer token must be exactly 43 URL-safe characters, and the base address must pass
        // TrustedOrigin, before the token is sent.
        if(!Regex.IsMatch(access,"\\A[A-Za-z0-9_-]{43}\\z") || !TrustedOrigin(http.BaseAddress)) throw new ReaderAccessError("H3LIVEの接続設定を確認してください。");
        if(slot!=null && slot!="primary" && !LiveTargetSettings.ValidId(slot)) throw new InvalidDataException("YouTubeの配信枠を確認してください。");
        Func<int,CancellationToken,Task> wait=pause ?? new Func<int,CancellationToken,Task>(Task.Delay);
        ChatClient seen=new ChatClient(); string cursor=null; int failures=0, delay=3000;
        for(;;) {
            token.ThrowIfCancellationRequested();
            string path="/api/comment-reader/youtube/comments?videoId="+video;
            // Once a cursor is known it replaces the slot parameter. The video id needs no
            // escaping because it already matched the id pattern.
            if(cursor!=null) path+="&cursor="+Uri.EscapeDataString(cursor); else if(slot!=null) path+="&slot="+Uri.EscapeDataString(slot.ToLowerInvariant());
            delay=3000;
            try {
                using(HttpRequestMessage request=new HttpRequestMessage(HttpMethod.Get,path)) {
                    request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",access);
                    using(HttpResponseMessage response=await http.SendAsync(request,token)) {
                        token.ThrowIfCancellationRequested();
                        int code=(int)response.StatusCode;
                        if(code==401) throw new ReaderAccessError("H3LIVEの端末連携が切れました。もう一度「接続」を押してください。");
                        if(code==403) throw new ReaderAccessError("YouTube接続は準備中です。テスター・管理者のみ利用できます。");
                        // An expired cursor restarts from the first page at once, without waiting
                        // and without counting a failure.
                        if(code==410 && cursor!=null) { cursor=null; state("YouTube 再接続待ち"); continue; }
                        // The body's error field picks the message, and an unreadable body leaves
                        // it empty. A 503 whose error matches none of the cases falls through to
                        // the retry below.
                        if(code==404 || code==503) {
                            string reason="";
                            if(response.Content!=null) {
                                try { reason=Value(Decode(await response.Content.ReadAsStringAsync()),"error"); }
                                catch(InvalidDataException) {}
                            }
                            if(code==404) {
                                if(reason=="not_found" || reason=="not_live" || reason=="ended") throw new ReaderAccessError("公開ライブ配信とチャットが利用可能か確認してください。");
                                throw new ReaderAccessError("この接続先ではH3LIVEのYouTube中継を利用できません。");
                            }
                            if(reason=="unconfigured" || reason.Contains("unconfigured") || reason.Contains("permission"))
                                throw new ReaderAccessError("YouTube配信接続はH3LIVE側で準備中です。");
                            if(reason.Contains("quota")) throw new ReaderAccessError("YouTube配信接続の利用上限に達しました。時間をおいてお試しください。");
                        }
                        // Turning these codes into HttpRequestException makes the catch treat them
                        // as transient.
                        if(code==429 || code>=500) throw new HttpRequestException();
                        if(code!=200) throw new ReaderAccessError("YouTube配信接続を開始できませんでした。");
                        string body=await response.Content.ReadAsStringAsync();
                        Dictionary<string,object> map=Decode(body);
                        IList comments=Json.Get(map,"comments") as IList;
                        object ended=Json.Get(map,"ended"), pollAfter=Json.Get(map,"pollAfterMs");
                        string nextCursor=Value(map,"nextCursor"), chatState=Value(map,"state");
                        // If any field is missing or mistyped, the response is malformed and the
                        // loop ends.
                        if(comments==null || !(ended is bool) || !(pollAfter is int) || (int)pollAfter<1 || nextCursor.Length==0 || nextCursor.Length>100 ||
                            (chatState!="connecting" && chatState!="connected" && chatState!="retrying" && chatState!="ended")) throw new InvalidDataException("H3LIVEのコメント応答を確認できませんでした。");
                        // For example, a server value of 250 becomes 1000, and 90000 becomes
                        // 60000.
                        failures=0; delay=Math.Max(1000,Math.Min(60000,(int)pollAfter));
                        // The first page, fetched without a cursor, is skipped so earlier chat is
                        // not replayed.
                        if(cursor!=null) foreach(object row in comments) { token.ThrowIfCancellationRequested(); Deliver(row,seen,receive); }
                        cursor=nextCursor;
                        if((bool)ended || chatState=="ended") { state("配信終了"); break; }
                        state(chatState=="connected" ? "YouTube 接続済み" : chatState=="retrying" ? "YouTube 再接続待ち" : "YouTube 接続中…");
                    }
                }
            } catch(Exception error) {
                // Only HttpRequestException and TaskCanceledException not caused by the caller's
                // token are retried; all other errors propagate.
                token.ThrowIfCancellationRequested(); if(!(error is HttpRequestException) && !(error is TaskCanceledException)) throw;
                if(++failures>4) throw new IOException("H3LIVEのコメント接続を再開できませんでした。時間をおいてお試しください。");
                // The wait doubles with each failure: 3, 6, 12 and 24 seconds. A fifth consecutive
                // failure throws IOException instead.
                state("YouTube 再接続待ち"); delay=3000*(1<<(failures-1));
            }
            await wait(delay,token);
        }
    }
}}
