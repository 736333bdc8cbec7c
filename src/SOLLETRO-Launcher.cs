/*
 * Installs and launches a game build from a test server, either through a fixed-size window or,
 * when arguments are given, from the command line. Both front ends drive the same Launcher in a
 * required order: Login sets the server address and bearer token, GetManifest stores the channel's
 * manifest, and Install and Play read that manifest. Install checks each listed pack plus the
 * release file by size and SHA-256, and re-downloads any mismatch through a temporary file. The
 * window reports progress through the Launcher's callback and saves nickname and folder to
 * launcher.json after a successful run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Solletro.Checkpoint {
 /// <summary>
 /// Window front end; each button runs the whole login, manifest and install sequence on a worker
 /// thread with one shared Launcher.
 /// </summary>
 internal sealed class MainForm : Form {
  private readonly Launcher client = new Launcher();
  private readonly TextBox nick = new TextBox();
  private readonly TextBox invite = new TextBox();
  private readonly TextBox folder = new TextBox();
  private readonly ComboBox channel = new ComboBox();
  private readonly Label status = new Label();
  private readonly ProgressBar progress = new ProgressBar();
  private readonly Button update = new Button();
  private readonly Button play = new Button();
  private readonly Button verify = new Button();
  private readonly string settings;
  internal MainForm() {
   Text = "SOLLETRO — Родной Край Онлайн · тестовый стенд";
   // Size already reflects the ClientSize just set, so equal minimum and maximum lock the window
   // at that size.
   ClientSize = new Size(650, 445); MinimumSize = MaximumSize = Size;
   Font = new Font("Segoe UI", 10);
   StartPosition = FormStartPosition.CenterScreen;
   // RKO_LAUNCHER_HOME overrides where launcher.json lives; otherwise a folder under local
   // application data is created.
   var home = Environment.GetEnvironmentVariable("RKO_LAUNCHER_HOME");
   if (String.IsNullOrEmpty(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SOLLETRO Checkpoint");
   Directory.CreateDirectory(home);
   settings = Path.Combine(home, "launcher.json");
   AddLabel("Закрытый тест SOLLETRO",24,18,600,32,16);
   AddLabel("RADMIR · фиксированная сборка · обновляемая библиотека",24,54,600,25,10);
   AddLabel("Игровой ник",24,96,160,24,10); nick.SetBounds(190,94,420,28); nick.Text="Tester_Name";
   AddLabel("Код приглашения",24,136,160,24,10); invite.SetBounds(190,134,420,28); invite.UseSystemPasswordChar=true;
   AddLabel("Каталог игры",24,176,160,24,10); folder.SetBounds(190,174,420,28);
   folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SOLLETRO Checkpoint Game");
   // DropDownList keeps channel.Text to one of the two listed values, with "tested" selected
   // first.
   AddLabel("Канал библиотеки",24,216,160,24,10); channel.SetBounds(190,214,420,28); channel.DropDownStyle=ComboBoxStyle.DropDownList; channel.Items.AddRange(new object[]{"tested","candidate"}); channel.SelectedIndex=0;
   update.Text="Установить / обновить"; update.SetBounds(24,262,210,38);
   play.Text="Играть"; play.SetBounds(250,262,170,38);
   verify.Text="Проверить файлы"; verify.SetBounds(436,262,174,38);
   progress.SetBounds(24,318,586,20);
   status.SetBounds(24,350,586,65); status.Text="Для первой установки потребуется до 14 ГБ и место под один пакет.\nСтенд предназначен для поиска ошибок; полная совместимость ещё проверяется.";
   Controls.AddRange(new Control[]{nick,invite,folder,channel,update,play,verify,progress,status});
   // Any failure here (missing file content, bad JSON, absent key) is swallowed and the defaults
   // stay; if "folder" is missing, the nickname has already been replaced.
   try { if(File.Exists(settings)) { var d=Launcher.Obj(client.Json.DeserializeObject(File.ReadAllText(settings))); nick.Text=Launcher.Str(d,"nickname"); folder.Text=Launcher.Str(d,"folder"); } } catch {}
   // Progress is called from the worker thread, so updates are posted to the UI thread with
   // BeginInvoke and the value is clamped to 0..100.
   client.Progress=(text,value)=>{ if(!IsDisposed&&IsHandleCreated) BeginInvoke(new Action(() => { status.Text=text; progress.Value=Math.Max(0,Math.Min(100,value)); })); };
   update.Click+=async (s,e)=>await Run(false,false);
   verify.Click+=async (s,e)=>await Run(true,false);
   play.Click+=async (s,e)=>await Run(false,true);
   // Cancelling the token aborts any request or download copy in flight before the client is
   // disposed on close.
   FormClosing+=(s,e)=>client.Cancel.Cancel();
   FormClosed+=(s,e)=>client.Dispose();
  }
  private void AddLabel(string text,int x,int y,int width,int height,int size){ var label=new Label{Text=text,Font=new Font("Segoe UI",size),AutoSize=false}; label.SetBounds(x,y,width,height); Controls.Add(label);}
  /// <summary>
  /// full forces a hash check of every file; launch starts the game after installing.
  /// </summary>
  private async Task Run(bool full,bool launch){
   update.Enabled=play.Enabled=verify.Enabled=false;
   // Control values are read here on the UI thread, because the worker lambda below must not touch
   // controls.
   var n=nick.Text.Trim(); var code=invite.Text; var p=folder.Text; var selected=channel.Text;
   // Settings are saved only when the whole sequence succeeds; the invite code is never written.
   try { await Task.Run(async ()=>{
    client.Progress("Вход на тестовый стенд…",0); await client.Login(code,n);
    await client.GetManifest(selected); await client.Install(p,full);
    if(launch){ var pid=client.Play(p); client.Progress("Игра запущена. PID "+pid,100); }
   }); Launcher.AtomicText(settings, client.Json.Serialize(new {nickname=n,folder=p})); }
   catch(Exception ex){ if(!IsDisposed){ status.Text=ex.Message; MessageBox.Show(this,ex.Message,"SOLLETRO",MessageBoxButtons.OK,MessageBoxIcon.Warning);} }
   finally { if(!IsDisposed) update.Enabled=play.Enabled=verify.Enabled=true; }
  }
 }

 internal static class Program {
  [STAThread] private static int Main(string[] args){
   // With no arguments the window runs and the exit code is 0; otherwise the command-line path's
   // code is returned.
   if(args.Length==0){ Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm()); return 0; }
   return Cli(args).GetAwaiter().GetResult();
  }
  private static async Task<int> Cli(string[] args){
   try{ using(var client=new Launcher()){
    // Options are read in pairs after the command, and a trailing unpaired word is ignored.
    // Example: "--install --directory D --nick X" gives --directory=D and --nick=X.
    var options=new Dictionary<string,string>(); for(int i=1;i+1<args.Length;i+=2) options[args[i]]=args[i+1];
    var invite=Environment.GetEnvironmentVariable("RKO_TEST_INVITE"); if(String.IsNullOrEmpty(invite)) throw new InvalidOperationException("RKO_TEST_INVITE is required");
    var nickname=options.ContainsKey("--nick")?options["--nick"]:"Checkpoint_Test";
    client.Progress=(t,p)=>Console.WriteLine(p+"% "+t);
    await client.Login(invite,nickname); await client.GetManifest(options.ContainsKey("--channel")?options["--channel"]:"tested");
    // --check only prints the build, pack count and release hash from the manifest, without
    // touching files.
    if(args[0]=="--check"){ Console.WriteLine(client.Json.Serialize(new {ok=true,protocol=true,build=Launcher.Str(client.Manifest,"build"),packs=Launcher.List(client.Manifest["packs"]).Count(),sha256=Launcher.Str(Launcher.Obj(client.Manifest["release"]),"sha256")})); return 0; }
    if(args[0]!="--install" && args[0]!="--verify" && args[0]!="--play") throw new InvalidOperationException("Unknown command");
    // A missing --directory throws, which the catch below turns into exit code 1; --verify runs
    // Install with full hashing.
    var directory=options["--directory"]; await client.Install(directory,args[0]=="--verify"); if(args[0]=="--play") Console.WriteLine("PID="+client.Play(directory)); return 0;
   }}catch(Exception e){ Console.Error.WriteLine(e.GetType().Name+": "+e.Message); return 1;}
  }
 }

 /// <summary>
 /// Holds the server, token and manifest across calls, so Login must come before GetManifest, and
 /// GetManifest before Install or Play.
 /// </summary>
 internal sealed class Launcher : IDisposable {
  internal readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  internal Action<string,int> Progress = (text,value)=>{};
  internal readonly CancellationTokenSource Cancel = new CancellationTokenSource();
  /// <summary>
  /// Null until GetManifest succeeds.
  /// </summary>
  internal Dictionary<string,object> Manifest;
  private readonly HttpClient http = new HttpClient();
  private Uri server; private string token, nickname;
  internal async Task Login(string invite,string nickname){
   var address=Environment.GetEnvironmentVariable("RKO_TEST_SERVER"); if(String.IsNullOrEmpty(address)) throw new InvalidOperationException("RKO_TEST_SERVER is required");
   // server must be set before Ask resolves "login"; token is still null for this request, so no
   // Authorization header is sent.
   server=new Uri(address); token=Str(await Ask(HttpMethod.Post,"login",Json.Serialize(new {invite,nickname})),"token"); this.nickname=nickname;
  }
  internal async Task GetManifest(string channel){ Manifest=await Ask(HttpMethod.Get,"manifest?channel="+Uri.EscapeDataString(channel),null); }
  internal async Task Install(string folder,bool full){
   // The release entry is appended after the packs; the same dictionary reference is kept, which
   // the item==release test below relies on.
   var release=Obj(Manifest["release"]); var items=List(Manifest["packs"]).Select(Obj).Concat(new[]{release}).ToList();
   // Percentages are cumulative by bytes: with sizes 600 and 400, progress reads 60 and then 100,
   // including files that needed no download.
   long total=items.Sum(i=>Convert.ToInt64(i["size"])), done=0;
   foreach(var item in items){
    // Without full, a pack of the right size is accepted without hashing.
    var path=Path.Combine(folder,Str(item,"path")); var size=Convert.ToInt64(item["size"]);
    // The release differs per channel: its hash is always compared.
    if(!File.Exists(path)||new FileInfo(path).Length!=size||((full||item==release)&&Hash(path)!=Str(item,"sha256"))) await Fetch(item,path);
    done+=size; Progress("Файл "+Str(item,"path"),(int)(done*100/total));
   }
   Progress("Файлы игры готовы",100);
  }
  private async Task Fetch(Dictionary<string,object> item,string path){
   // Downloads go to a .part file so an interrupted or bad download never replaces the existing
   // file.
   Directory.CreateDirectory(Path.GetDirectoryName(path)); var temp=path+".part";
   // The body is streamed to disk, and the file is closed before hashing starts.
   using(var reply=await Send(HttpMethod.Get,Str(item,"url"),null)) using(var file=File.Create(temp)) await (await reply.Content.ReadAsStreamAsync()).CopyToAsync(file,81920,Cancel.Token);
   // On a hash mismatch the temporary file is removed and the existing file at path is left as it
   // was.
   if(Hash(temp)!=Str(item,"sha256")){ File.Delete(temp); throw new InvalidDataException("Неверная контрольная сумма: "+Str(item,"path")); }
   MoveOver(temp,path);
  }
  /// <summary>
  /// The reply must be a JSON object; any other shape makes the cast in Obj throw.
  /// </summary>
  private async Task<Dictionary<string,object>> Ask(HttpMethod method,string path,string body){ using(var reply=await Send(method,path,body)) return Obj(Json.DeserializeObject(await reply.Content.ReadAsStringAsync())); }
  // Absolute addresses let the window's one client follow a changed stand.
  private async Task<HttpResponseMessage> Send(HttpMethod method,string path,string body){
   var request=new HttpRequestMessage(method,new Uri(server,path)); if(token!=null) request.Headers.Add("Authorization","Bearer "+token);
   if(body!=null) request.Content=new StringContent(body,Encoding.UTF8,"application/json");
   // ResponseHeadersRead returns once headers arrive, so the caller owns the reply and must
   // dispose it.
   var reply=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,Cancel.Token);
   // A failed status becomes an exception whose message is the response body.
   if(!reply.IsSuccessStatusCode) using(reply) throw new HttpRequestException(await reply.Content.ReadAsStringAsync());
   return reply;
  }
  /// <summary>
  /// The executable path comes from the manifest's "exe" key and runs in the game folder with "-n"
  /// and the nickname; the process id is returned.
  /// </summary>
  internal int Play(string folder){ return Process.Start(new ProcessStartInfo(Path.GetFullPath(Path.Combine(folder,Str(Manifest,"exe"))),"-n "+nickname){WorkingDirectory=folder,UseShellExecute=false}).Id; }
  /// <summary>
  /// Produces lowercase hex with no dashes, compared with the manifest's sha256 strings by exact
  /// string equality.
  /// </summary>
  private static string Hash(string path){ using(var sha=SHA256.Create()) using(var file=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// File.Replace swaps in the new file when the target exists; File.Move is used otherwise.
  /// </summary>
  private static void MoveOver(string temp,string path){ if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
  internal static Dictionary<string,object> Obj(object value){ return (Dictionary<string,object>)value; }
  /// <summary>
  /// A missing key throws KeyNotFoundException rather than returning null.
  /// </summary>
  internal static string Str(Dictionary<string,object> dictionary,string key){ return Convert.ToString(dictionary[key]); }
  internal static IEnumerable<object> List(object value){ return (IEnumerable<object>)value; }
  /// <summary>
  /// Writing to a .tmp file first means a failed write leaves the previous settings file intact.
  /// </summary>
  internal static void AtomicText(string path,string text){ var temp=path+".tmp"; File.WriteAllText(temp,text); MoveOver(temp,path); }
  public void Dispose(){ http.Dispose(); Cancel.Dispose(); }
 }
}
