// Stand-in for the closed test's stand server and for the game, which can't be had here.
// "TestStand.exe ADDRESS INVITE FOLDER" serves login, manifest and files of FOLDER on ADDRESS;
// "TestStand.exe -n NICK" is the game: it writes NICK to game.log in its working directory and exits.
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
  var json=new JavaScriptSerializer(); var tokens=new HashSet<string>(); var root=Path.GetFullPath(args[2]).TrimEnd(Path.DirectorySeparatorChar);
  var listener=new HttpListener(); listener.Prefixes.Add(args[0]); listener.Start();
  while(true){
   var context=listener.GetContext(); var request=context.Request; int code=200; byte[] body;
   var path=request.Url.AbsolutePath.Substring(new Uri(args[0]).AbsolutePath.Length);
   // Every answer is computed from the request and the folder; a refusal sends its reason as the text.
   Func<int,string,byte[]> fail=(status,reason)=>{ code=status; return Encoding.UTF8.GetBytes(reason); };
   if(path=="login"){
    var login=(Dictionary<string,object>)json.DeserializeObject(new StreamReader(request.InputStream).ReadToEnd());
    if((string)login["invite"]!=args[1]) body=fail(403,"Код приглашения не принят");
    else { var token=Guid.NewGuid().ToString("N"); tokens.Add(token); body=Encoding.UTF8.GetBytes(json.Serialize(new {token})); }
   }
   else if(!tokens.Contains((request.Headers["Authorization"]??"").Replace("Bearer ",""))) body=fail(401,"Нет токена: войдите заново");
   else if(path=="manifest"){
    var channel=Path.Combine(root,request.QueryString["channel"]??"");
    Func<string,string,object> item=(folder,file)=>{ using(var sha=SHA256.Create()) return new {path=Relative(folder,file),size=new FileInfo(file).Length,sha256=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-","").ToLowerInvariant(),url=Relative(root,file)}; };
    if(!Directory.Exists(channel)) body=fail(404,"Неизвестный канал: "+request.QueryString["channel"]);
    else { var stand=(Dictionary<string,object>)json.DeserializeObject(File.ReadAllText(Path.Combine(root,"stand.json"))); var build=Path.Combine(root,"build");
     body=Encoding.UTF8.GetBytes(json.Serialize(new {build=stand["build"],exe=stand["exe"],packs=Directory.GetFiles(build,"*",SearchOption.AllDirectories).OrderBy(f=>f,StringComparer.Ordinal).Select(f=>item(build,f)),release=item(channel,Directory.GetFiles(channel).Single())})); }
   }
   else body=File.Exists(Path.Combine(root,path))?File.ReadAllBytes(Path.Combine(root,path)):fail(404,"Нет такого файла: "+path);
   context.Response.StatusCode=code; context.Response.OutputStream.Write(body,0,body.Length); context.Response.Close();
  }
 }
 static string Relative(string folder,string file){ return file.Substring(folder.Length+1).Replace('\\','/'); }
}
