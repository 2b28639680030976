/*
 * Runs a small speech window that a host process drives over standard input and output. Once the
 * voice list has loaded, the window sends a ready frame and starts a background loop that reads
 * JSON request lines. Each line is passed to the UI thread for show, cancel or read. A read
 * produces audio with the chosen engine and writes it back as framed binary, ending with an end
 * frame or an error frame. The fields current, active, loading and initialized control which reads
 * may start, and the window closes when input ends or breaks a rule.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CylaVik.Reader {
 sealed class LinkedSpeechForm : Form {
  readonly ComboBox engine=new ComboBox(), voice=new ComboBox();
  readonly Label status=new Label();
  readonly Button import=new Button(), refresh=new Button();
  readonly string profile;
  readonly Library library;
  readonly DesktopVoiceLibrary desktop;
  readonly Prefs prefs;
  readonly Lab lab;
  readonly Voicevox voicevox;
  readonly Stream output=Console.OpenStandardOutput();
  readonly object writer=new object();
  readonly CancellationTokenSource lifetime=new CancellationTokenSource();
  /// <summary>
  /// current is non-null only while a read runs, and active holds that read's id. revision counts
  /// voice-list reloads so that late results can be dropped.
  /// </summary>
  CancellationTokenSource current; int active, revision; bool loading, initialized;
  static ComboBox SelectBox(ComboBox c){c.DropDownStyle=ComboBoxStyle.DropDownList;c.Dock=DockStyle.Fill;return c;}
  internal LinkedSpeechForm(string profilePath=null,Uri voicevoxEndpoint=null,string desktopRoot=null,string runtimeRoot=null){
   profile=profilePath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CylaVik Comment Reader");
   voicevox=new Voicevox(voicevoxEndpoint??new Uri("http://127.0.0.1:50021/")); Text="コメントリーダー · 本体連携"; Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); ClientSize=new Size(400,150); MinimumSize=new Size(340,185);StartPosition=FormStartPosition.CenterScreen;
   library=new Library(profile);prefs=Prefs.Load(Path.Combine(profile,"settings.json"));desktop=new DesktopVoiceLibrary(desktopRoot,profile);lab=new Lab(runtimeRoot,"auto",Path.Combine(profile,"voice-features"));
   var grid=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(10),ColumnCount=2,RowCount=4};
   grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   grid.Controls.Add(new Label{Text="音声方式",AutoSize=true},0,0);grid.Controls.Add(SelectBox(engine),1,0);
   grid.Controls.Add(new Label{Text="声",AutoSize=true},0,1);grid.Controls.Add(SelectBox(voice),1,1);
   var tools=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
   import.Text="声パックを取り込む";import.AutoSize=true;tools.Controls.Add(import);refresh.Text="一覧を更新";refresh.AutoSize=true;tools.Controls.Add(refresh);grid.Controls.Add(tools,1,2);
   // The engine index is used directly as a key: 0 is Windows, 1 is the lab and 2 is VOICEVOX,
   // both for prefs.Selected and for the branches in LoadChoices and ReadOne.
   refresh.Click+=async(s,e)=>await LoadChoices();status.Dock=DockStyle.Fill;status.AutoSize=true;grid.Controls.Add(status,0,3);grid.SetColumnSpan(status,2);
   Controls.Add(grid);
   engine.Items.AddRange(new object[]{"Windows標準","音声ラボ","VOICEVOX"});engine.SelectedIndex=prefs.Engine;
   engine.SelectedIndexChanged+=async delegate{Cancel();prefs.Engine=engine.SelectedIndex;Save();await LoadChoices();};
   // Changes made while LoadChoices fills the list are ignored, so filling it does not overwrite
   // the saved choice.
   voice.SelectedIndexChanged+=delegate{var v=voice.SelectedItem as Voice;if(!loading&&v!=null){Cancel();SelectVoice(v);}};
   import.Click+=async delegate{using(var d=new OpenFileDialog{Filter="声パック (*.wav)|*.wav"})if(d.ShowDialog(this)==DialogResult.OK)try{var v=library.Inspect(d.FileName);if(MessageBox.Show(this,"「"+v.Name+"」を使用する許可がありますか？","声パック",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;SelectVoice(library.Import(d.FileName,v.Id));await LoadChoices();}catch(Exception){status.Text="声パックを取り込めませんでした。";}};
   // initialized is set and the ready frame ('R', id 0, payload 1) is sent only after the first
   // list load. Until then, ReadOne turns every read down.
   Shown+=async delegate{try{await LoadChoices();if(IsDisposed||lifetime.IsCancellationRequested)return;initialized=true;Frame('R',0,new byte[]{1});await Task.Run(new Action(InputLoop));}catch(IOException){if(!IsDisposed)Close();}};
  }
  void Save(){try{prefs.Save(Path.Combine(profile,"settings.json"));}catch(IOException){status.Text="設定を保存できません。";}catch(UnauthorizedAccessException){status.Text="設定を保存できません。";}}
  /// <summary>
  /// For lab voices, a true result from desktop.Remember means the choice is already stored, so
  /// prefs are not written.
  /// </summary>
  void SelectVoice(Voice v){try{if(engine.SelectedIndex==1&&desktop.Remember(v.Id))return;}catch(IOException){status.Text="声の選択を保存できません。";return;}catch(UnauthorizedAccessException){status.Text="声の選択を保存できません。";return;}prefs.Selected[engine.SelectedIndex]=v.Id;Save();}
  async Task LoadChoices(){
   // Each call takes a new revision number. An older call that finishes later sees a different
   // number and changes nothing, and it leaves the loading flag to the newest call.
   int request=++revision; int kind=engine.SelectedIndex; string preferred; loading=true;voice.Items.Clear();
   import.Visible=refresh.Visible=kind==1;status.Text="声を確認中…";preferred=prefs.Selected[kind];
   try{List<Voice> list=kind==0?await Task.Run(()=>Audio.WindowsVoices()):kind==1?await Task.Run(()=>{preferred=desktop.Preferred(preferred);return desktop.List().Concat(library.List()).ToList();}):await voicevox.Voices(lifetime.Token);
    // If the preferred id starts with "desktop:" and is not in the list, nothing is selected, so
    // the user has to choose. Any other missing id falls back to index 0, for example preferred
    // "abc" not found gives -1 from FindIndex, which becomes 0.
    if(request!=revision||lifetime.IsCancellationRequested)return;foreach(Voice v in list)voice.Items.Add(v);int index=list.FindIndex(v=>v.Id==preferred);if(list.Count>0)voice.SelectedIndex=index<0&&preferred!=null&&preferred.StartsWith("desktop:")?-1:Math.Max(0,index);
    status.Text=list.Count==0?"利用できる声がありません。":voice.SelectedIndex<0?"読み上げる声を選択してください。":"本体からの読み上げ待機中";}catch(Exception){if(request==revision&&!IsDisposed)status.Text="声を取得できませんでした。";}finally{if(request==revision)loading=false;}
  }
  /// <summary>
  /// Each frame is one tag byte, the id and the payload length as 4-byte integers in platform byte
  /// order, then the payload. The lock stops chunks sent from worker threads and from the UI thread
  /// from mixing.
  /// </summary>
  void Frame(char tag,int id,byte[] bytes){lock(writer){
   output.WriteByte((byte)tag);
   var idBytes=BitConverter.GetBytes(id);output.Write(idBytes,0,4);
   var length=BitConverter.GetBytes(bytes.Length);output.Write(length,0,4);
   output.Write(bytes,0,bytes.Length);
   output.Flush();}}
  void InputLoop(){
   // The decoder throws on invalid UTF-8. Like any other exception, that ends the loop, and the
   // finally block closes the window.
   try{using(var input=new StreamReader(Console.OpenStandardInput(),new System.Text.UTF8Encoding(false,true))){string line;while((line=input.ReadLine())!=null){
    if(line.Length>4096)break;var m=Json.Map(Json.Codec().DeserializeObject(line));object id=Json.Get(m,"id");var op=Json.Get(m,"op") as string;
    // A line over 4096 characters, an id that is not a positive integer, an unknown op, or read
    // text that is blank or over 180 characters stops all input.
    if(!(id is int)||(int)id<=0)break;
    if(op=="show")BeginInvoke(new Action(delegate{if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();}));
    else if(op=="cancel")Invoke(new Action(delegate{if(active==(int)id)Cancel();}));
    else{var text=Json.Get(m,"text") as string;if(op!="read"||string.IsNullOrWhiteSpace(text)||text.Length>180)break;Invoke(new Action(()=>ReadOne((int)id,text)));}
   }}}catch(Exception){}
   finally{try{BeginInvoke(new Action(Close));}catch(InvalidOperationException){}}
  }
  void Cancel(){if(current!=null)current.Cancel();}
  /// <summary>
  /// Invoke returns at the first await, so the input loop can take a cancel while synthesis is
  /// still running.
  /// </summary>
  async void ReadOne(int id,string text){
   Voice v=voice.SelectedItem as Voice;int kind=engine.SelectedIndex;
   // Only one read runs at a time. A second read, or a read before a voice is ready, gets an error
   // frame instead of audio.
   try{if(current!=null||!initialized||loading||v==null){Frame('X',id,System.Text.Encoding.UTF8.GetBytes("ミニアプリで声を選択してください。"));return;}
    // Linking the source to lifetime means that closing the window also stops synthesis.
    var c=current=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);active=id;status.Text="読み上げ中";
    try{try{
     string mode=new[]{"legacy","xvector","icl","priority"}[prefs.ModeFor(v.Id)];
     // Lab voices stream partial audio as 'P' frames, checking for cancellation before each chunk.
     // Desktop voices use the mode stored with them instead of the mode index saved in prefs.
     byte[] data=await Task.Run(async()=>{if(kind==0)return Audio.WindowsWave(text,v.Id,c.Token);if(kind==2)return await voicevox.Generate(text,v,c.Token);var selected=v.DesktopMode==null?v:desktop.Get(v.Id);return await lab.Request(text,selected,selected.DesktopMode??mode,false,b=>{c.Token.ThrowIfCancellationRequested();Frame('P',id,b);},c.Token).ConfigureAwait(false);},c.Token);
     c.Token.ThrowIfCancellationRequested();
     if(data!=null)Frame('W',id,data);
     Frame('E',id,new byte[0]);
    }catch(Exception){Frame('X',id,System.Text.Encoding.UTF8.GetBytes(c.IsCancellationRequested?"読み上げを停止しました。":"ミニアプリで音声を生成できませんでした。"));}
    }finally{current=null;active=0;c.Dispose();if(!IsDisposed)status.Text="本体からの読み上げ待機中";}
   }catch(IOException){Close();}catch(ObjectDisposedException){}
  }
  protected override void OnFormClosing(FormClosingEventArgs e){lifetime.Cancel();Cancel();lab.Dispose();voicevox.Dispose();base.OnFormClosing(e);}
 }
}
