/*
 * Manages the reader window's live side: the slot tabs and connect button, one connection run per
 * slot, and the web-based comment and gift log windows. StartLiveConnection prepares access,
 * retries until ApplyConnection accepts the result, then listens until the slot's token is
 * cancelled. Each received comment goes through RecordSuikaLog into suikaLog, and a timer sends
 * only the changes to each open log page. Each log page talks back through LogRequest, which must
 * receive one message from a page before that page can get pushes. Window placement and per-role
 * log options are read from and written to suikaLog's settings.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Media;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CylaVik.Reader {
  sealed partial class ReaderForm:Form{
    /// <summary>
    /// Skips notes during shutdown, so a cancelled connection does not report while the form is
    /// closing.
    /// </summary>
    void NoteUnlessClosing(string message){if(!closing)Note(message,false);}

    /// <summary>
    /// The remaining slot targets are saved before the list changes. If saving fails, the slot
    /// stays and false is returned. The first slot is never part of the saved list. The selection
    /// moves to the same index or to the new last slot: with three slots and the selected one at
    /// index 2 removed, it becomes slots[Math.Min(2,1)], index 1.
    /// </summary>
    bool RemoveLiveSlot(LiveSlot slot){
      if(!CanRemoveLiveSlot(slot))return false;
      var saved=slots.Skip(1).Where(item=>item!=slot).Select(item=>item.Target).ToList();
      if(!SaveSlotList(saved))return false;
      StopSlotAudio(slot);
      int index=slots.IndexOf(slot);slots.RemoveAt(index);
      if(selectedSlot==slot)selectedSlot=slots[Math.Min(index,slots.Count-1)];
      RefreshLiveSlots();return true;
    }
    /// <summary>
    /// A YouTube slot that is not connected shows a preparing message, with a different wording
    /// when DeviceCheckEnabled is set. Otherwise the slot's own status is used.
    /// </summary>
    string SlotStatus(LiveSlot slot,LivePlatform platform){
      if(slot.Connection==null&&platform==LivePlatform.YouTube)
        return(ReaderLiveAccess.DeviceCheckEnabled
          ?"YouTube 準備中（テスター・管理者限定）":"YouTube接続は準備中です。");
      return slot.Status;
    }
    /// <summary>
    /// The tab caption is the one-based number plus the service name. For index 0 on ニコニコ生放送 it
    /// becomes "1 ニコ生". ツイキャス is shortened to キャス only when the measured text is wider than the
    /// tab's client width minus 4. The full name, target and status go to the accessibility
    /// description and the tooltip.
    /// </summary>
    void UpdateSlotCaption(int index){
      if(index>=slots.Count)return;
      var tab=slotTabs[index];var slot=slots[index];var platform=SelectedPlatform(slot);
      string room=SavedRoom(slot,platform);
      string active=slot.ActiveLabel??(string.IsNullOrEmpty(room)?"未設定":platform.Name);
      var suffix=(index+1)+" ";
      var service=active=="ニコニコ生放送"?"ニコ生":active;
      if(active=="ツイキャス"&&TextRenderer.MeasureText(suffix+service,tab.Font,Size
        .Empty,TextFormatFlags.NoPadding).Width>tab.ClientSize.Width-4)service="キャス";
      tab.Text=suffix+service;tab.ShowStatusDot=slot.Connection!=null;
      tab.AccessibleDescription=active+" "+(slot.ActiveTarget??room)+"　"+SlotStatus(slot,platform);
      tips.SetToolTip(tab,tab.AccessibleDescription);
    }
    /// <summary>
    /// Tabs past slots.Count are hidden. The connect button disconnects the selected slot when it
    /// has a connection, and it stays disabled while that connection's cancellation is pending.
    /// </summary>
    void RefreshLiveSlots(){
      if(closing||selectedSlot==null)return;
      for(int index=0;index<slotTabs.Length;index++){
        var tab=slotTabs[index];tab.Visible=index<slots.Count;
        if(index>=slots.Count)continue;var slot=slots[index];UpdateSlotCaption(index)
          ;tab.Picked=slot==selectedSlot;tab.Invalidate();
      }
      removeSlot.Visible=selectedSlot.Target!=null;
      removeSlot.Enabled=CanRemoveLiveSlot(selectedSlot);
      var active=selectedSlot.Connection;connect.Text=active==null?"接続":"切断";
      connect.Enabled=active==null||!active.IsCancellationRequested;
      tips.SetToolTip(connect,active==null?"登録済みのすべての配信枠に接続します":"選択中の配信枠を切断します");
      SetConnection(SlotStatus(selectedSlot,SelectedPlatform(selectedSlot)));
      if(hs!=null)hs();
    }
    internal void MarkBrowserPreview(){
      Text+="（開発版）";update.Text="開発版（手動更新）";update.Enabled=false;
      tips.SetToolTip(update,"この開発版は専用の設定フォルダーを使います。");
    }
    /// <summary>
    /// One run per connection attempt. Every exit, whether normal, cancelled or failed, ends in
    /// StopConnection for the slot, so the slot never keeps a stale connection.
    /// </summary>
    async void StartLiveConnection(LiveSlot slot,LivePlatform platform,Uri live,string video,ReaderLiveAccess.ConnectionPrompts prompts){
      try{
        var playerPage=live.AbsoluteUri;string referer=playerPage;string cookie=null;string fallback;
        // Each comment's notification sound is mixed from prefs.Sound and loaded with the slot's
        // token, so it stops together with the slot.
        Func<Comment,Task<byte[]>>sound=c=>ReaderSounds.Load(ReaderSounds.Mix(prefs.Sound,c),new[]{library.List()},slot.Token);
        SetConnection("準備中");
        ConfigureNico(null);
        // A TikTok ticket loader is created only for hosts ending in tiktok.com. Other hosts pass
        // null.
        Func<Task<ServiceApi.TikTokTicket>>tikTokTicket=live.Host.EndsWith("tiktok.com",StringComparison.OrdinalIgnoreCase)
          ?()=>TikTokBrowserTicket.Load(this,live,prompts.Retry,slot.Token):(Func<Task<ServiceApi.TikTokTicket>>)null;
        var access=ReaderLiveAccess.ForConnection(settings,get=>ReadUri(live,get),get=>ReadCookie(live,get),
          prompts,sameOwner:true);
        bool managedSignedOut=access.SignedOutReason!=null;
        // The slot may have been disconnected while access was being prepared. In that case the
        // run ends quietly.
        if(slot.Connection==null||slot.Connection.IsCancellationRequested)return;
        // When access reports a signed-out reason, the slot's resident browser window must connect
        // first. With no video id given, the id is looked up from the path after its first two
        // characters, prefixed with "@". If the window is not connected afterwards, a
        // connection-cancelled exception ends the run.
        if(managedSignedOut){
          var managedCookie=access.Cookie;slot.ManagedConnectionCookie=managedCookie;
          var video2=video;var window=slot.Window;if(video2.Length==0)using(var http=ServiceApi.Http(null)){video2=ServiceApi.YouTubeLive(http,"@"+live.AbsolutePath.Substring(2)
            ,referer,()=>managedSignedOut&&slot.ManagedInteractionCookie!=managedCookie,cancel:slot.Token).GetAwaiter().GetResult();}
          playerPage=ServiceApi.Watch(video2);referer=playerPage;cookie=managedCookie;
          window.ShowDialog(this,playerPage,cookie,access.SignedOutDetail??"この枠の常駐ブラウザーには未ログイン状態の共通の保存配置を使います。"
            ,ServiceApi.AllowTrustedPlayerUri,ServiceApi.ShouldSkipControl,null,
            new[]{ServiceApi.WatchedLiveUri(video2)},new[]{ServiceApi.LiveScope,"accounts.google.com",ServiceApi.ClubScope});
          if(!window.Connected)throw ReaderLiveAccess.CreateConnectionCancelled();
          managedSignedOut=false;
        }
        string kind;
        // Connect fills in the referer, cookie, kind, fallback and video by reference. The loop
        // repeats after access.Retry until ApplyConnection accepts the result.
        while(true){access.Connect(ref referer,ref cookie,out kind,out fallback,out video,slot.Token);if(ApplyConnection(slot,kind,fallback))break;access.Retry();}
        SetConnection("接続済み");
        // WhenAny returns whichever finishes first: the listener, or a delay that only ends when
        // the slot token is cancelled. Unwrap and await then rethrow that task's fault or
        // cancellation. Both received-comment callbacks marshal to the UI thread before recording.
        // The signed-out callback disconnects the slot and reports true only when sign-out
        // occurred.
        using(var http2=ServiceApi.Http(cookie))
          await Task.WhenAny(ServiceApi.Listen(this,platform.Key,http2,live,referer,video,SetConnection,c=>Invoke(new Action(()=>RecordSuikaLog(c))),sound,()=>null,c=>Invoke(new Action(()=>RecordSuikaLog(c))),signedOut=>(bool)Invoke(new Func<bool>(()=>{if(!signedOut)return false;StopSlotAudio(slot);StopConnection(slot,false);Note("Google でログアウトされたため、YouTube の接続を切断しました。",true);return true;})),tikTokTicket,slot.Id,cookie,slot.Token),
            Task.Delay(-1,slot.Token)).Unwrap();
        StopConnection(slot,false);
      }catch(OperationCanceledException){
        // A missing StopReason means nothing asked the slot to stop, so the user is told the
        // connection was interrupted. A requested stop stays silent.
        var interrupted=slot.StopReason==null;StopConnection(slot,false);
        if(interrupted)NoteUnlessClosing("接続は中断されました。再度選択して「接続」を押してください。");
      }
      catch(Exception ex){
        // Messages from connection-cancelled and InvalidOperationException are shown as they are.
        // HTTP failures and every other exception get fixed wording. The dialog appears only for
        // the selected slot and not while closing.
        string message=ex is ReaderLiveAccess.ConnectionCancelled_?ex.Message:ex is HttpRequestException?"通信を完了できませんでした。":ex is InvalidOperationException?ex.Message:"コメントを受信できませんでした。時間をおいて再度お試しください。";
        StopConnection(slot,false);
        if(slot==selectedSlot&&!closing)Error("接続できませんでした。",message,MessageBoxButtons.OK);}
    }
    void InitializeSuikaLog(){
      suikaLog=new SuikaLogState(toolDir);
      suikaLog.VoiceChoices=()=>library.List().ToDictionary(v=>v.Id,v=>v.Name);
      // Each tick stops the timer and sends every registered, still-open view only the changes
      // since its Latest value, then advances Latest. Views without Post are skipped until their
      // page sends a request.
      logRefresh.Tick+=delegate{logRefresh.Stop();foreach(var view in logViews.ToArray())if(view.Post!=null&&!view.Window.IsDisposed&&view.Latest!=suikaLog.Latest){var payload=suikaLog.Changes(view.Role,view.Latest);view.Post(Json.Codec().Serialize(new{change=payload}));view.Latest=suikaLog.Latest;}};
    }
    void RecordSuikaLog(Comment item){
      suikaLog.Accept(item);AddSimpleComment(item);
      // The timer starts only when log windows exist and it is not already running, so a burst of
      // comments is sent as one push per tick.
      if(logViews.Count>0&&!logRefresh.Enabled)logRefresh.Start();
    }
    void StopSuikaLog(){
      logRefresh.Stop();logRefresh.Dispose();
      foreach(var view in logViews.ToArray())if(!view.Window.IsDisposed)view.Window.Close();
    }
    /// <summary>
    /// The result is cached only after every step succeeds, so a failure is retried on the next
    /// call. Files go to a folder named by the SHA-256 of the embedded archive, so different
    /// archive contents never share a folder.
    /// </summary>
    string PrepareLogAssets(){
      if(logAssetPath!=null)return logAssetPath;
      var archive=BrowserLiveWindow.Embedded("reader.suika-log.zip");string hash;
      using(var sha256=System.Security.Cryptography.SHA256.Create())hash=BitConverter.ToString(sha256.ComputeHash(archive)).Replace("-","");
      var folder=Path.Combine(toolDir,"SuikaLogUI",hash);
      var expected=new HashSet<string>(new[]{"desktop/comment-log.html","desktop/comment-log.css","desktop/comment-log.js","node_modules/lucide/dist/umd/lucide.min.js","node_modules/lucide/LICENSE"},StringComparer.Ordinal);
      using(var memory=new MemoryStream(archive))using(var zip=new System.IO.Compression.ZipArchive(memory,System.IO.Compression.ZipArchiveMode.Read))foreach(var entry in zip.Entries){
        // Each file entry must remove a name from the expected set. A file outside the set, or the
        // same name twice, fails on Remove and throws. Directory entries are skipped.
        var name=entry.FullName.Replace('\\','/');if(name.EndsWith("/"))continue;if(!expected.Remove(name))throw new InvalidDataException("コメントログの資材を確認してください。");
        var path=Path.Combine(folder,name);Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Content is first written to a randomly named file next to the target, then replaces or
        // moves into place. The finally block deletes that file if it was left behind.
        var partial=Path.Combine(Path.GetDirectoryName(path),Path.GetRandomFileName());
        try{using(var input=entry.Open())using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write))input.CopyTo(output);if(File.Exists(path))File.Replace(partial,path,null);else File.Move(partial,path);}finally{if(File.Exists(partial))File.Delete(partial);}
      }
      // Any expected name still in the set means the archive lacked that file.
      if(expected.Count!=0)throw new InvalidDataException("コメントログの資材が不足しています。");
      var emojis=Path.Combine(folder,"assets","tiktok-comment-emojis");Directory.CreateDirectory(emojis)
        ;foreach(var file in NicoSettings.StandardEmoteFiles)File.WriteAllBytes(Path.Combine(emojis,file),BrowserLiveWindow.Embedded("reader.nico."+file));
      logBridge=Encoding.UTF8.GetString(BrowserLiveWindow.Embedded("reader.suika-log-bridge.js"));
      return logAssetPath=folder;
    }
    void OpenCommentWindows(){
      // 別ウィンドウで有効のときはギフトログも常時同時に開く
      if(suikaLog.Separate&&!logViews.Any(v=>v.Role=="gift"))OpenSuikaLogWindow("gift",false);
      OpenSuikaLogWindow("main",true);
    }
    /// <summary>
    /// An existing window for the role is reused. It is unlocked when asked, restored from
    /// minimized, given the current options and activated. A new window takes its size from the
    /// role's settings.
    /// </summary>
    void OpenSuikaLogWindow(string role,bool unlock){
      var existing=logViews.FirstOrDefault(v=>v.Role==role);
      if(existing!=null){if(unlock&&Convert.ToBoolean(suikaLog.Settings(role)["locked"]))SetLogOptions(role,new Dictionary<string,object>{{"locked",false}});if(existing.Window.WindowState==FormWindowState.Minimized)existing.Window.WindowState=FormWindowState.Normal;ApplyLogOptions(existing);existing.Window.Show();existing.Window.Activate();return;}
      var settings=suikaLog.Settings(role);
      if(unlock&&Convert.ToBoolean(settings["locked"]))SetLogOptions(role,new Dictionary<string,object>{{"locked",false}});
      var window=new LogFrame{Text=role=="gift"?"ギフトログ":"コメントログ",Icon=Icon,MinimumSize=new Size(340,300),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.None,BackColor=Color.FromArgb(24,24,27),Size=new Size(Convert.ToInt32(settings["width"]),Convert.ToInt32(settings["height"]))};
      // A saved position is used only when a 120 by 80 rectangle at that point overlaps some
      // screen's working area. Otherwise the window centers on its parent, so a disconnected
      // monitor cannot leave it off-screen.
      if(settings.ContainsKey("x")&&settings.ContainsKey("y")&&settings["x"]!=null&&settings["y"]!=null){var location=new Point(Convert.ToInt32(settings["x"]),Convert.ToInt32(settings["y"]));if(Screen.AllScreens.Any(screen=>screen.WorkingArea.IntersectsWith(new Rectangle(location,new Size(120,80))))){window.StartPosition=FormStartPosition.Manual;window.Location=location;}}
      var view=new LogView{Role=role,Window=window};logViews.Add(view);
      // Removal on FormClosed keeps logViews limited to open windows. The page starts loading only
      // once the window is shown.
      window.FormClosed+=(sender,args)=>{logViews.Remove(view);};
      window.Shown+=(sender,args)=>StartLogPage(view);
      // Position and size are saved on close only if the page has already sent a request.
      window.FormClosing+=(sender,args)=>{if(view.Post==null||window.IsDisposed)return;var values=new Dictionary<string,object>{{"x",window.Location.X},{"y",window.Location.Y},{"width",window.Width},{"height",window.Height}};SuikaLogState state=suikaLog;state.Handle(new Dictionary<string,object>{{"action","settings"},{"scope",suikaLog.Scope},{"values",values}},role,SpeakComment);suikaLog=state;};
      window.Show(this);
    }
    /// <summary>
    /// Setup order: WebView2 initialization under a timeout, the virtual host mapped to the
    /// extracted assets, the handlers attached, then navigation. Any failure, including asset
    /// extraction, becomes a note unless the form is closing.
    /// </summary>
    async void StartLogPage(LogView view){
      var web=new WebView2{Dock=DockStyle.Fill};view.Window.Controls.Add(web);
      try{await web.WithTimeout(ServiceApi.Bounded(ServiceApi.WebViewInitializeTimeout)
        ,"コメントログの表示準備が完了しませんでした。");web.CoreWebView2.SetVirtualHostNameToFolderMapping(BrowserLiveWindow.AssetHost,PrepareLogAssets(),CoreWebView2HostResourceAccessKind.Allow);
        // This handler removes itself on first completion. It injects the bridge script and then
        // passes the role's full state to window.suikaLogLive, so later navigations do not inject
        // twice.
        EventHandler<CoreWebView2NavigationCompletedEventArgs> loaded=null;loaded=async(sender,args)=>{web.NavigationCompleted-=loaded;try{await web.CoreWebView2.ExecuteScriptAsync(logBridge);await web.CoreWebView2.ExecuteScriptAsync("window.suikaLogLive("+Json.Codec().Serialize(suikaLog.Handle(new Dictionary<string,object>{{"action","state"}},view.Role,SpeakComment))+")");}catch(Exception ex){if(!closing)Note(ex.Message,true);}};web.NavigationCompleted+=loaded;
        // Replies go back to the page as JSON web messages. LogRequest also stores this reply as
        // the view's Post.
        EventHandler<CoreWebView2WebMessageReceivedEventArgs> message=(sender,args)=>LogRequest(view,args.WebMessageAsJson,result=>web.CoreWebView2.PostWebMessageAsJson(result));
        web.CoreWebView2.WebMessageReceived+=message;
        // The role is passed in the query string, so one page serves both main and gift windows.
        web.CoreWebView2.Navigate(new Uri(BrowserLiveWindow.AssetHostUrl+"desktop/comment-log.html?v="+view.Role).AbsoluteUri);
      }catch(Exception ex){if(!closing)Note(ex.Message,true);}
    }
    void SetLogOptions(string role,Dictionary<string,object>values){SuikaLogState state=suikaLog;state.Handle(new Dictionary<string,object>{{"action","settings"},{"scope",suikaLog.Scope},{"values",values}},role,SpeakComment);}
    /// <summary>
    /// Opacity is stored as a percentage: 80 becomes 0.8. A locked window lets the mouse pass
    /// through.
    /// </summary>
    void ApplyLogOptions(LogView view){if(view.Window.IsDisposed)return;var value=suikaLog.Settings(view.Role);view.Window.TopMost=Convert.ToBoolean(value["alwaysOnTop"]);view.Window.Opacity=Convert.ToDouble(value["opacity"])/100;var frame=view.Window as LogFrame;if(frame!=null)frame.MousePassThrough(Convert.ToBoolean(value["locked"]));}
    /// <summary>
    /// Sends the full state rather than changes and resets each view's Latest, so the next timer
    /// tick starts from this state.
    /// </summary>
    void PushLogState(){foreach(var view in logViews.ToArray()){if(view.Post==null||view.Window.IsDisposed)continue;SuikaLogState state=suikaLog;var payload=state.Handle(new Dictionary<string,object>{{"action","state"}},view.Role,SpeakComment);view.Post(Json.Codec().Serialize(new{state=payload}));view.Latest=suikaLog.Latest;}}
    /// <summary>
    /// Requests look like {id, command}. A missing id gives 0 and is rejected together with a
    /// missing command. Every reply carries the id, and errors carry the message. Close, minimize
    /// and drag run later on the window's thread and answer ok at once. Drag releases capture and
    /// sends the window a message so it can be dragged. Other actions go to suikaLog.Handle, whose
    /// speak callback throws when Ready is false. Changes to settings, listener or mute-add reapply
    /// options to every window and then push full state. Settings also opens or closes the gift
    /// window to match Separate.
    /// </summary>
    void LogRequest(LogView view,string input,Action<string>reply){int id=0;try{var request=Json.Map(Json.Codec().DeserializeObject(input));id=Convert.ToInt32(Json.Get(request,"id"));var command=Json.Map(Json.Get(request,"command"));string action=Json.First(Json.Get(command,"action"));if(id<=0||command==null)throw new InvalidDataException("コメントログの要求を読み取れません。");view.Post=reply;object result;if(action=="drag"||action=="close"||action=="minimize"){result=new{ok=true};view.Window.BeginInvoke(new Action(()=>{if(view.Window.IsDisposed)return;if(action=="close")view.Window.Close();else if(action=="minimize")view.Window.WindowState=FormWindowState.Minimized;else{ReleaseCapture();SendMessage(view.Window.Handle,0xA1,new IntPtr(2),IntPtr.Zero);}}));}else{SuikaLogState state=suikaLog;result=state.Handle(command,view.Role,c=>{if(Ready()){SpeakComment(c);return;}throw new InvalidOperationException("先に音声モデルを選択してください。");});if(action=="state")view.Latest=suikaLog.Latest;if(action=="settings"||action=="listener"||action=="mute-add"){foreach(var item in logViews.ToArray())ApplyLogOptions(item);if(action=="settings"){if(suikaLog.Separate&&!logViews.Any(v=>v.Role=="gift"))OpenSuikaLogWindow("gift",false);else if(!suikaLog.Separate)foreach(var gift in logViews.Where(v=>v.Role=="gift").ToArray())gift.Window.Close();}else{RefreshSimpleLog();}PushLogState();}}reply(Json.Codec().Serialize(new{id=id,result=result}));}catch(Exception ex){reply(Json.Codec().Serialize(new{id=id,error=ex.Message}));}}
    /// <summary>
    /// Post stays null until the page sends its first request. Latest is the suikaLog.Latest value
    /// last sent to the page.
    /// </summary>
    sealed class LogView{internal Form Window;internal string Role;internal Action<string>Post;internal long Latest;}
    sealed class LogFrame:Form{[DllImport("user32.dll")]static extern int GetWindowLong(IntPtr hwnd,int index);[DllImport("user32.dll")]static extern int SetWindowLong(IntPtr hwnd,int index,int value);
      /// <summary>
      /// The pass-through bits apply whenever the handle is created while PassThrough is set, so a
      /// recreated handle keeps the state.
      /// </summary>
      protected override CreateParams CreateParams{get{var value=base.CreateParams;value.Style|=0x40000;if(PassThrough)value.ExStyle|=0x08080020;return value;}}
      internal bool PassThrough;
      /// <summary>
      /// Returns early when nothing changes. Turning pass-through off clears the transparent and
      /// no-activate bits but keeps the layered bit. The combined value in CreateParams equals
      /// noActivate|layered|transparent.
      /// </summary>
      internal void MousePassThrough(bool value){if(PassThrough==value)return;PassThrough=value;int style=GetWindowLong(Handle,-20);const int noActivate=0x08000000;const int layered=0x00080000;const int transparent=0x00000020;SetWindowLong(Handle,-20,value?style|layered|transparent|noActivate:style&~(transparent|noActivate));}
    }

    static void PlayOnDevice(byte[] b,int v,string dev,CancellationToken t){Audio.Play(b,v,t,dev);}
    void IdleTick(object s,EventArgs e){idle.Stop();if(!playing)lab.Stop();}
    void ConnectClick(object s,EventArgs e){ToggleConnection(selectedSlot);}
    void StopClick(object s,EventArgs e){StopAudio(false);Note("現在の読み上げと順番待ちを停止しました。",false);}
    void EnabledChanged(object s,EventArgs e){if(!enabled.Checked)StopAudio(false);else Warm();Save();}
    void OptionChanged(object s,EventArgs e){Save();}
    void VolumeChanged(object s,EventArgs e){amount.Text=volume.Value+"%";Save();}
    /// <summary>
    /// The voice id is stored per engine index. For engine 1, restoringMode is set while the saved
    /// mode is restored, so LabModeChanged ignores that change. When engine 1 shows a string item
    /// and the list has more than one item, playback stops and the stored choice is cleared.
    /// </summary>
    void VoiceChanged(object s,EventArgs e){
      Voice selected=voices.SelectedItem as Voice; if(selected!=null){
      prefs.Selected[engines.SelectedIndex]=selected.Id;
      if(engines.SelectedIndex==1){restoringMode=true;try{labMode.SelectedIndex=prefs.ModeFor(selected.Id);}finally{restoringMode=false;}}
      StopAudio(engines.SelectedIndex==1&&labMode.SelectedIndex>0);Save();Warm();}else if(engines.SelectedIndex==1&&voices.SelectedItem is string&&voices.Items.Count>1){StopAudio(false);prefs.Selected[1]="";Save();}UpdateButtons();}
    void LabModeChanged(object s,EventArgs e){
      Voice selected=voices.SelectedItem as Voice;if(restoringMode||engines.SelectedIndex!=1||selected==null)return;
      prefs.SetMode(selected.Id,labMode.SelectedIndex);StopAudio(labMode.SelectedIndex>0);Save();Warm();}
    async void EngineChanged(object s,EventArgs e){StopAudio(false);lab.Stop();Save();await LoadVoices();}
    void AudioOutputsDropDown(object s,EventArgs e){RefreshAudioOutputs(false);}
    /// <summary>
    /// The default device is saved as empty id and name. restoringOutputs keeps programmatic list
    /// changes from being saved. A missing device is reported as a warning only when nothing is
    /// playing.
    /// </summary>
    void AudioOutputChanged(object s,EventArgs e){
      if(restoringOutputs)return;AudioOutputDevice selected=audioOutputs.SelectedItem as AudioOutputDevice;if(selected==null)return;
      prefs.AudioOutputDeviceId=selected.IsDefault?"":selected.Id;prefs.AudioOutputDeviceName=selected.IsDefault?"":selected.Name;
      tips.SetToolTip(audioOutputs,selected.Label);Save();if(!playing)Note(selected.Missing?"選択中の音声出力先が接続されていません。出力先を選び直してください。":"音声出力先："+selected.Label,selected.Missing);
    }
    void RefreshOutputsClick(object s,EventArgs e){RefreshAudioOutputs(false);AudioOutputDevice selected=audioOutputs.SelectedItem as AudioOutputDevice;if(selected!=null&&!playing)Note(selected.Missing?"選択中の音声出力先が接続されていません。出力先を選び直してください。":"音声出力先を更新しました："+selected.Label,selected.Missing);}
    async void ReloadVoicesClick(object s,EventArgs e){RefreshAudioOutputs(false);await LoadVoices();}
    /// <summary>
    /// HomeForm is checked before Close. Open runs with the executable path only if that form was
    /// absent or hidden.
    /// </summary>
    void CloseClick(object s,EventArgs e){Form home=Application.OpenForms["HomeForm"];bool showHome=home==null||home.Visible==false;Close(); if(showHome)Open(Application.ExecutablePath);}
    static List<Voice> WindowsVoices(){return Audio.WindowsVoices();}
    List<Voice> LibraryVoices(){return library.List();}
    sealed class Utterance{internal string Text;internal string Scope;internal LiveSlot Slot;}
  }
}
