/*
 * Manages the reader window's live side: the slot tabs and connect button, one connection run per
 * slot, and the web-based comment and gift log windows. Each received comment goes through RecordSuikaLog into suikaLog, and a timer sends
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
      var prefix=(index+1)+" ";
      var service=active=="ニコニコ生放送"?"ニコ生":active;
      if(active=="ツイキャス"&&TextRenderer.MeasureText(prefix+service,tab.Font,Size
        .Empty,TextFormatFlags.NoPadding).Width>tab.ClientSize.Width-4)service="キャス";
      tab.Text=prefix+service;tab.ShowStatusDot=slot.Connection!=null;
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
      if(liveSlotsChangedHandlers!=null)liveSlotsChangedHandlers();
    }
    internal void MarkBrowserPreview(){
      Text+="（開発版）";update.Text="開発版（手動更新）";update.Enabled=false;
      tips.SetToolTip(update,"この開発版は専用の設定フォルダーを使います。");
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
      window.Shown+=(sender,args)=>ShowLogPage(view);
      // Position and size are saved on close only if the page has already sent a request.
      window.FormClosing+=(sender,args)=>{if(view.Post==null||window.IsDisposed)return;var values=new Dictionary<string,object>{{"x",window.Location.X},{"y",window.Location.Y},{"width",window.Width},{"height",window.Height}};suikaLog.Handle(new Dictionary<string,object>{{"action","settings"},{"scope",suikaLog.Scope},{"values",values}},role,SpeakComment);};
      window.Show(this);
    }
    void SetLogOptions(string role,Dictionary<string,object>values){suikaLog.Handle(new Dictionary<string,object>{{"action","settings"},{"scope",suikaLog.Scope},{"values",values}},role,SpeakComment);}
    /// <summary>
    /// Opacity is stored as a percentage: 80 becomes 0.8. A locked window lets the mouse pass
    /// through.
    /// </summary>
    void ApplyLogOptions(LogView view){if(view.Window.IsDisposed)return;var value=suikaLog.Settings(view.Role);view.Window.TopMost=Convert.ToBoolean(value["alwaysOnTop"]);view.Window.Opacity=Convert.ToDouble(value["opacity"])/100;var frame=view.Window as LogFrame;if(frame!=null)frame.MousePassThrough(Convert.ToBoolean(value["locked"]));}
    /// <summary>
    /// Sends the full state rather than changes and resets each view's Latest, so the next timer
    /// tick starts from this state.
    /// </summary>
    void PushLogState(){foreach(var view in logViews.ToArray()){if(view.Post==null||view.Window.IsDisposed)continue;var payload=suikaLog.Handle(new Dictionary<string,object>{{"action","state"}},view.Role,SpeakComment);view.Post(Json.Codec().Serialize(new{state=payload}));view.Latest=suikaLog.Latest;}}
    /// <summary>
    /// Requests look like {id, command}. A missing id gives 0 and is rejected together with a
    /// missing command. Every reply carries the id, and errors carry the message. Close, minimize
    /// and drag run later on the window's thread and answer ok at once. Drag releases capture and
    /// sends the window a message so it can be dragged. Other actions go to suikaLog.Handle, whose
    /// speak callback throws when Ready is false. Changes to settings, listener or mute-add reapply
    /// options to every window and then push full state. Settings also opens or closes the gift
    /// window to match Separate.
    /// </summary>
    void LogRequest(LogView view,string input,Action<string>reply){int id=0;try{var request=Json.Map(Json.Codec().DeserializeObject(input));id=Convert.ToInt32(Json.Get(request,"id"));var command=Json.Map(Json.Get(request,"command"));string action=Json.Text(Json.Get(command,"action"));if(id<=0||command==null)throw new InvalidDataException("コメントログの要求を読み取れません。");view.Post=reply;object result;if(action=="drag"||action=="close"||action=="minimize"){result=new{ok=true};view.Window.BeginInvoke(new Action(()=>{if(view.Window.IsDisposed)return;if(action=="close")view.Window.Close();else if(action=="minimize")view.Window.WindowState=FormWindowState.Minimized;else{ReleaseCapture();SendMessage(view.Window.Handle,0xA1,new IntPtr(2),IntPtr.Zero);}}));}else{result=suikaLog.Handle(command,view.Role,c=>{if(Ready()){SpeakComment(c);return;}throw new InvalidOperationException("先に音声モデルを選択してください。");});if(action=="state")view.Latest=suikaLog.Latest;if(action=="settings"||action=="listener"||action=="mute-add"){foreach(var item in logViews.ToArray())ApplyLogOptions(item);if(action=="settings"){if(suikaLog.Separate&&!logViews.Any(v=>v.Role=="gift"))OpenSuikaLogWindow("gift",false);else if(!suikaLog.Separate)foreach(var gift in logViews.Where(v=>v.Role=="gift").ToArray())gift.Window.Close();}else{RefreshSimpleLog();}PushLogState();}}reply(Json.Codec().Serialize(new{id=id,result=result}));}catch(Exception ex){reply(Json.Codec().Serialize(new{id=id,error=ex.Message}));}}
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

    static List<Voice> LocalVoices(){return Audio.WindowsVoices();}
    sealed class Utterance{internal string Text;internal string Scope;internal LiveSlot Slot;}
  }
}
