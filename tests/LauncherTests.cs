/*
 * Each test gets a fresh folder holding a stand (stand.json, build files, and the tested and
 * candidate channels that each hold lib.txt) served by TestStand.exe with the invite "secret".
 * Environment variables point the launcher at that server and folder. The tests then drive the
 * launcher as a console process (Cli) or as an in-process window (Click), and check the files
 * written under root/game. Dispose kills the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Solletro.Checkpoint;
using Xunit;

public sealed class LauncherTests : IDisposable {
 /// <summary>
 /// root is a GUID-named folder under the current directory; game is root/game, which Cli
 /// substitutes for "D".
 /// </summary>
 readonly string root=Path.GetFullPath(Guid.NewGuid().ToString("N")), game;
 readonly Process server;
 public LauncherTests(){
  game=Path.Combine(root,"game"); Write("stand/stand.json","{\"build\":\"b1\",\"exe\":\"game.exe\"}"); Write("stand/build/a.txt","pack a"); Write("stand/build/sub/b.txt","pack b"); Write("stand/tested/lib.txt","lib tested"); Write("stand/candidate/lib.txt","lib candid");
  // The build's game.exe is a copy of TestStand.exe, so running it with -n NICK writes NICK to
  // game.log; the play tests expect that file in the game folder.
  File.Copy("TestStand.exe",root+"/stand/build/game.exe");
  var address="http://127.0.0.1:"+new Random().Next(20000,60000)+"/";
  // Reading one line waits for the server to print its address, which happens only after the
  // listener has started, so no request arrives early.
  server=Process.Start(new ProcessStartInfo(Path.GetFullPath("TestStand.exe"),address+" secret \""+root+"/stand\""){UseShellExecute=false,RedirectStandardOutput=true}); server.StandardOutput.ReadLine();
  // Launcher child processes inherit these variables, and MainForm and Launcher read them inside
  // this process.
  Environment.SetEnvironmentVariable("RKO_TEST_SERVER",address); Environment.SetEnvironmentVariable("RKO_LAUNCHER_HOME",root);
 }
 public void Dispose(){ server.Kill(); Directory.Delete(root,true); }
 void Write(string path,string text){ Directory.CreateDirectory(Path.GetDirectoryName(root+"/"+path)); File.WriteAllText(root+"/"+path,text); }
 /// <summary>
 /// Polls up to 50 times at 100 ms intervals until the file exists and is non-empty, then reads it
 /// anyway, so a file that never appears throws.
 /// </summary>
 string Read(string path){ for(int i=0;i<50&&!(File.Exists(root+"/"+path)&&File.ReadAllText(root+"/"+path)!="");i++) Thread.Sleep(100); return File.ReadAllText(root+"/"+path); }
 string[] Cli(string args,string invite="secret"){
  // Every capital D in args becomes the game path; the flags are lower case, so only the
  // placeholder matches.
  var info=new ProcessStartInfo(Path.GetFullPath("SOLLETRO-Launcher.exe"),args.Replace("D",game)){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true}; info.EnvironmentVariables["RKO_TEST_INVITE"]=invite;
  // The first element is the exit code followed by stdout, for example "0{...}\n"; the second is
  // stderr.
  using(var p=Process.Start(info)){ var output=p.StandardOutput.ReadToEnd(); var error=p.StandardError.ReadToEnd(); p.WaitForExit(); return new[]{p.ExitCode+output,error}; }
 }
 // Mono posts to the thread of its first window; this posts to the window's own.
 sealed class Ui : SynchronizationContext { internal Control Form; public override void Post(SendOrPostCallback d,object state){ Form.BeginInvoke(d,state); } }
 // Clicks and waits for the buttons, closing a message box; gives its caption and the status.
 string Click(string invite,string button){
  using(var form=new MainForm()){
   // The text boxes are nickname, invite and folder in that order. The context makes awaited
   // continuations run on this form through BeginInvoke.
   form.Show(); SynchronizationContext.SetSynchronizationContext(new Ui{Form=form}); var box=""; var boxes=form.Controls.OfType<TextBox>().ToArray(); boxes[1].Text=invite; boxes[2].Text=game;
   // Every 100 ms this closes any other open form, keeping the last caption followed by ": " as
   // the result prefix.
   var timer=new System.Windows.Forms.Timer{Interval=100,Enabled=true}; timer.Tick+=(s,e)=>{ foreach(var f in Application.OpenForms.Cast<Form>().Where(f=>f!=form).ToList()){ box=f.Text+": "; f.Close(); } };
   // Loops until the button is enabled again or 30 s pass, pumping messages so that posted
   // continuations run.
   var click=form.Controls.OfType<Button>().First(b=>b.Text==button); click.PerformClick(); for(var end=DateTime.Now.AddSeconds(30);!click.Enabled&&DateTime.Now<end;Thread.Sleep(10)) Application.DoEvents();
   Application.DoEvents(); timer.Dispose(); return box+form.Controls.OfType<Label>().Last().Text;
  }
 }

 /// <summary>
 /// Saved settings fill the nickname and folder boxes while the invite stays empty; unreadable JSON
 /// leaves the default nickname.
 /// </summary>
 [Fact] public void WindowRestoresSettingsOrKeepsDefaults(){
  Write("launcher.json","{\"nickname\":\"Ivan\",\"folder\":\"F\"}"); using(var form=new MainForm()) Assert.Equal(new[]{"Ivan","","F"},form.Controls.OfType<TextBox>().Select(t=>t.Text));
  Write("launcher.json","{broken"); using(var form=new MainForm()) Assert.Equal("Tester_Name",form.Controls.OfType<TextBox>().First().Text);
 }
 [Fact] public void WindowInstallsAndSavesSettings(){ Assert.Equal("Файлы игры готовы",Click("secret","Установить / обновить")); Assert.Equal("pack b",Read("game/sub/b.txt")); Assert.Contains("Tester_Name",Read("launcher.json")); }
 [Fact] public void WindowVerifies(){ Cli("--install --directory D"); Write("game/a.txt","pack X"); Click("secret","Проверить файлы"); Assert.Equal("pack a",Read("game/a.txt")); }
 [Fact] public void WindowPlays(){ Assert.StartsWith("Игра запущена. PID ",Click("secret","Играть")); Assert.Equal("Tester_Name",Read("game/game.log")); }
 [Fact] public void WindowShowsAFailure(){ Assert.Equal("SOLLETRO: Код приглашения не принят",Click("","Играть")); }
 /// <summary>
 /// packs is 3 because the build holds a.txt, sub/b.txt and game.exe.
 /// </summary>
 [Fact] public void ConsoleChecks(){ Assert.Equal(new[]{"0{\"ok\":true,\"protocol\":true,\"build\":\"b1\",\"packs\":3,\"sha256\":\"1518ef666b7f2aa4b2cf537c5a471f0ae156d5b86272beaa094f464994e3c7f7\"}\n",""},Cli("--check")); }
 /// <summary>
 /// Without --channel, the tested release is installed; --channel candidate replaces lib.txt in
 /// place.
 /// </summary>
 [Fact] public void ConsoleInstallsAndSwitchesTheLibrary(){
  Cli("--install --directory D"); Assert.Equal("lib tested",Read("game/lib.txt"));
  Cli("--install --directory D --channel candidate"); Assert.Equal("lib candid",Read("game/lib.txt"));
 }
 [Fact] public void ConsoleVerifies(){ Cli("--install --directory D"); Write("game/sub/b.txt","pack X"); Cli("--verify --directory D"); Assert.Equal("pack b",Read("game/sub/b.txt")); }
 [Fact] public void ConsolePlays(){ Assert.Contains("PID=",Cli("--play --directory D --nick Petr")[0]); Assert.Equal("Petr",Read("game/game.log")); }
 /// <summary>
 /// A failure gives exit code 1 with empty stdout, and stderr starts with the exception type and
 /// message.
 /// </summary>
 [Theory]
 [InlineData("--check","","InvalidOperationException: RKO_TEST_INVITE")]
 [InlineData("--check","wrong","HttpRequestException: Код приглашения не принят")]
 [InlineData("--check --channel beta","secret","HttpRequestException: Неизвестный канал: beta")]
 [InlineData("--run","secret","InvalidOperationException: Unknown")]
 [InlineData("--install","secret","KeyNotFoundException: ")]
 public void ConsoleFails(string args,string invite,string error){ var run=Cli(args,invite); Assert.Equal("1",run[0]); Assert.StartsWith(error,run[1]); }
 /// <summary>
 /// The release hash is overwritten after the manifest is fetched, so Install must reject the
 /// download, leave no .part file and keep the old lib.txt.
 /// </summary>
 [Fact] public async Task AFileWithAWrongHashIsRefused(){
  var client=new Launcher(); await client.Login("secret","Oleg"); await client.GetManifest("tested"); Write("game/lib.txt","old"); Launcher.Obj(client.Manifest["release"])["sha256"]="0";
  Assert.Contains("lib.txt",(await Assert.ThrowsAsync<InvalidDataException>(()=>client.Install(game,false))).Message);
  Assert.False(File.Exists(game+"/lib.txt.part")); Assert.Equal("old",Read("game/lib.txt"));
 }
}
