// Stand-in for the test stand's server and the game. "TestStand.exe ADDRESS INVITE FOLDER" serves FOLDER's
// manifest and files; "TestStand.exe -n NICK" is the game: it writes NICK to game.log in its working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class TestStand {
 static void Main(string[] args){
  if(args[0]=="-n"){ File.WriteAllText("game.log",args[1]); return; }
  var json=new JavaScriptSerializer(); var tokens=new HashSet<string>(); var root=Path.GetFullPath(args[2]).TrimEnd(Path.DirectorySeparatorChar); var build=Path.Combine(root,"build");
  var listener=new HttpListener(); listener.Prefixes.Add(args[0]); listener.Start(); Console.WriteLine(args[0]);
  while(true){
   var context=listener.GetContext(); var request=context.Request; var path=request.Url.AbsolutePath.Substring(new Uri(args[0]).AbsolutePath.Length);
   var channel=Path.Combine(root,request.QueryString["channel"]??""); var token=Guid.NewGuid()+""; int code=200; object reply;
   if(path=="login"){ if((string)json.Deserialize<Dictionary<string,object>>(new StreamReader(request.InputStream).ReadToEnd())["invite"]==args[1]){ tokens.Add("Bearer "+token); reply=new {token}; } else { code=403; reply="Код приглашения не принят"; } }
   else if(!tokens.Contains(request.Headers["Authorization"])){ code=401; reply="Нет токена"; }
   else if(path!="manifest"){ if(File.Exists(Path.Combine(root,path))) reply=File.ReadAllBytes(Path.Combine(root,path)); else { code=404; reply="Нет такого файла: "+path; } }
   else if(!Directory.Exists(channel)){ code=404; reply="Неизвестный канал: "+request.QueryString["channel"]; }
   else { var stand=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root,"stand.json")));
    reply=new {build=stand["build"],exe=stand["exe"],packs=Directory.GetFiles(build,"*",SearchOption.AllDirectories).OrderBy(f=>f,StringComparer.Ordinal).Select(f=>Item(root,build,f)),release=Item(root,channel,Directory.GetFiles(channel).Single())}; }
   var body=reply as byte[]??Encoding.UTF8.GetBytes(reply as string??json.Serialize(reply));
   context.Response.StatusCode=code; context.Response.Close(body,true);
  }
 }
 static object Item(string root,string folder,string file){ using(var sha=SHA256.Create()) return new {path=file.Substring(folder.Length+1).Replace('\\','/'),size=new FileInfo(file).Length,sha256=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-","").ToLowerInvariant(),url=file.Substring(root.Length+1).Replace('\\','/')}; }
}
