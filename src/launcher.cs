/*
 * Downloads a game client release described by a manifest from the configured feed and stores each
 * file in a hash-named object cache under the local application data folder. It then copies a
 * complete set into a fresh version folder and starts the client from there. The Check button
 * calls UpdateClient, which runs RunUpdate on a worker thread; RunUpdate sets the active folder
 * that Play launches from. The working flag and the stop token source are shared between the UI
 * handlers and the worker, and Report carries progress back to the UI thread.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.Diagnostics;using System.Drawing;using System.IO;using System.Linq;using System.Net;using System.Security.Cryptography;using System.Text;using System.Threading;using System.Threading.Tasks;using System.Windows.Forms;
public class Launcher:Form{
 /// <summary>
 /// Passed unchanged both into a newly created settings file and on the client command line in
 /// Play.
 /// </summary>
 const string MapLayouts="7168,4096;7168,4096;7168,4096;7168,4096;7168,4096;7168,4096";
 /// <summary>
 /// root is the data folder, feed is the update origin read from feed.txt (empty if that file is
 /// absent), and active is the version folder chosen by the last successful update.
 /// </summary>
 string root,feed,active;
 Label status=new Label(),detail=new Label();
 ProgressBar bar=new ProgressBar();
 Button check=new Button(),play=new Button(),cancel=new Button();
 Image art;CancellationTokenSource stop;Process game;
 /// <summary>
 /// Set while an update runs; it blocks a second update and makes closing the window pause instead.
 /// </summary>
 bool working;
 public Launcher(){
  Text="UO Insanity • Client updater 1.0.1";ClientSize=new Size(960,640);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;BackColor=Color.FromArgb(12,17,28);ForeColor=Color.White;Font=new Font("Segoe UI",11);DoubleBuffered=true;
  root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"UOInsanity");Directory.CreateDirectory(root);
  string feedFile=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"feed.txt");feed=File.Exists(feedFile)?File.ReadAllText(feedFile).Trim():"";
  art=Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"artwork.png"));Label title=new Label{Text="UO INSANITY",Font=new Font("Georgia",25,FontStyle.Bold),ForeColor=Color.FromArgb(238,213,156),Bounds=new Rectangle(30,403,880,45)};Controls.Add(title);
  status.SetBounds(32,458,890,28);status.Text=feed.Length==0?"Update address not configured":"Ready to check for updates";Controls.Add(status);
  detail.SetBounds(32,493,890,24);detail.ForeColor=Color.Silver;detail.Text="Signed releases • resumable downloads • choose Check for updates to begin";Controls.Add(detail);
  bar.SetBounds(32,532,895,13);Controls.Add(bar);
  check.Text="Check for updates";check.SetBounds(32,570,205,42);check.Click+=async(s,e)=>await UpdateClient();Controls.Add(check);
  cancel.Text="Pause";cancel.SetBounds(253,570,110,42);cancel.Enabled=false;cancel.Click+=(s,e)=>stop.Cancel();Controls.Add(cancel);
  play.Text="Play";play.SetBounds(722,570,205,42);play.Enabled=false;play.Click+=(s,e)=>Play();Controls.Add(play);
  // While an update runs, closing is refused and the token is cancelled; a later close succeeds
  // once the finally block in UpdateClient clears the flag.
  FormClosing+=(s,e)=>{if(working){stop.Cancel();e.Cancel=true;status.Text="Pausing—please wait before closing.";}};
 }
 /// <summary>
 /// Draws the top 355 pixel rows of the artwork, stretched into the 960x395 banner above the title.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(art!=null)e.Graphics.DrawImage(art,new Rectangle(0,0,960,395),new Rectangle(0,0,art.Width,355),GraphicsUnit.Pixel);}
 /// <summary>
 /// Called from the worker thread, so the label and bar updates are queued onto the UI thread; pct
 /// is clamped to 0..100, so 130 becomes 100.
 /// </summary>
 void Report(string s,string d,int pct){BeginInvoke(new Action(()=>{status.Text=s;detail.Text=d;bar.Value=Math.Max(0,Math.Min(100,pct));}));}
 /// <summary>
 /// With redirects off, a redirect response is returned rather than followed; POST requests send an
 /// empty body with an explicit zero length.
 /// </summary>
 static HttpWebRequest Request(string url,string method="GET"){var r=(HttpWebRequest)WebRequest.Create(url);r.Method=method;r.Timeout=30000;r.ReadWriteTimeout=30000;r.AllowAutoRedirect=false;if(method=="POST")r.ContentLength=0;return r;}
 string TextRequest(string path,string method="GET"){
  using(WebResponse resp=Request(feed+path,method).GetResponse())using(StreamReader r=new StreamReader(resp.GetResponseStream())){
   // Reads into a fixed buffer of 16,000,001 chars; a response that fills it is rejected, so at
   // most 16,000,000 chars are accepted.
   char[] b=new char[16000001];int n=0;int read;while((read=r.Read(b,n,b.Length-n))>0){n+=read;if(n==b.Length)throw new Exception("Response too large.");}
   return new string(b,0,n);
  }
 }
 /// <summary>
 /// Runs on the UI thread and awaits the worker, so the labels set after the await are updated on
 /// the UI thread.
 /// </summary>
 async Task UpdateClient(){
  if(working){return;}
  if(game!=null&&!game.HasExited){status.Text="Close the game before updating.";return;}
  working=true;check.Enabled=false;play.Enabled=false;cancel.Enabled=true;stop=new CancellationTokenSource();
  try{
   await Task.Run(()=>RunUpdate(stop.Token));
   // Play is enabled only if the chosen version folder holds the client executable.
   status.Text="Ready to play";detail.Text="All release files verified. Previous versions are retained.";bar.Value=100;play.Enabled=File.Exists(Path.Combine(active,"ClassicUO.exe"));
  }catch(OperationCanceledException){status.Text="Paused";detail.Text="Downloaded progress is saved. Check again to resume.";}
  catch(Exception exception){status.Text="Update not completed";detail.Text=exception.Message;}
  finally{working=false;check.Enabled=true;cancel.Enabled=false;stop.Dispose();}
 }
 void RunUpdate(CancellationToken ct){
  // The feed must be an absolute https URL, or http only for loopback, with no path beyond '/', no
  // user info and no query; the trailing slash is trimmed so paths such as /manifest can be
  // appended.
  Uri feedUri;if(!Uri.TryCreate(feed,UriKind.Absolute,out feedUri)||(!feedUri.IsLoopback&&feedUri.Scheme!="https")||(feedUri.Scheme!="http"&&feedUri.Scheme!="https")||feedUri.AbsolutePath!="/"||!string.IsNullOrEmpty(feedUri.UserInfo)||!string.IsNullOrEmpty(feedUri.Query))throw new Exception("Set feed.txt to an HTTPS origin, or HTTP localhost for testing.");feed=feed.TrimEnd('/');Common.NoLinks(root);
  Report("Checking release","Contacting update service…",0);
  // The manifest is passed to Common.Authenticate before any of its entries are used below.
  Manifest manifest=Common.Json().Deserialize<Manifest>(TextRequest("/manifest"));Common.Authenticate(manifest);
  string record=Path.Combine(root,"current.txt");
  if(File.Exists(record)){
   string old=Path.GetFullPath(File.ReadAllText(record).Trim());string versions=Path.GetFullPath(Path.Combine(root,"versions"))+Path.DirectorySeparatorChar;
   // The recorded folder is reused only if it resolves inside root\versions, its name starts with
   // the manifest Id plus '-', and it holds a release.json.
   if(old.StartsWith(versions,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(old).StartsWith(manifest.Id+"-",StringComparison.Ordinal)&&File.Exists(Path.Combine(old,"release.json"))){
    Report("Checking installed files","Verifying this version before play…",10);
    // If every manifest file validates in place, the update ends here without requesting any
    // objects.
    if(manifest.Files.All(f=>{ct.ThrowIfCancellationRequested();return Common.Valid(Path.Combine(old,f.Path),f);})){active=old;return;}
   }
  }
  string cache=Path.Combine(root,"objects");Directory.CreateDirectory(cache);
  // Only entries whose cached object fails Common.Valid are fetched, and entries sharing a hash
  // (compared case-insensitively) are downloaded once.
  Entry[] missing=manifest.Files.Where(f=>!Common.Valid(Path.Combine(cache,f.Hash),f)).GroupBy(f=>f.Hash,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).ToArray();
  // done grows by a file's Bytes only after that file is moved into the cache, so the percentage
  // counts completed files plus the current partial one.
  long total=missing.Sum(f=>f.Bytes),done=0L;string token=null;
  try{
   if(missing.Length>0){
    // Joining returns a token that every later status, object and leave request carries.
    token=(string)Common.Json().Deserialize<Dictionary<string,object>>(TextRequest("/join","POST"))["token"];
    for(;;){
     ct.ThrowIfCancellationRequested();Dictionary<string,object> q=Common.Json().Deserialize<Dictionary<string,object>>(TextRequest("/status?ticket="+token));
     // Polls every 3 seconds until the server reports active; WaitOne returns early when Pause is
     // pressed, which then throws.
     if((bool)q["active"])break;Report("Waiting in line","Queue position "+q["position"]+" • progress will resume automatically",0);if(ct.WaitHandle.WaitOne(3000))ct.ThrowIfCancellationRequested();
    }
    foreach(Entry file in missing){
     ct.ThrowIfCancellationRequested();string final=Path.Combine(cache,file.Hash),part=final+".part";
     // A .part file resumes from its current length. A part longer than the entry, or full length
     // but invalid, is deleted and restarted from zero. A zero-byte entry gets an empty part so it
     // can be validated and moved without a request.
     long offset=File.Exists(part)?new FileInfo(part).Length:0;
     if(file.Bytes==0&&!File.Exists(part))File.WriteAllBytes(part,new byte[0]);
     if(offset>file.Bytes){File.Delete(part);offset=0;}
     if(offset==file.Bytes&&!Common.Valid(part,file)){File.Delete(part);offset=0;}
     if(offset<file.Bytes){
      HttpWebRequest req=Request(feed+"/objects/"+file.Hash+"?ticket="+token);if(offset>0)req.AddRange(offset);
      using(HttpWebResponse resp=(HttpWebResponse)req.GetResponse())using(Stream input=resp.GetResponseStream()){
       // On resume the server must answer 206 with an exactly matching range: offset 1000 of a
       // 5000-byte file needs "bytes 1000-4999/5000".
       if(offset>0&&(resp.StatusCode!=HttpStatusCode.PartialContent||resp.Headers["Content-Range"]!="bytes "+offset+"-"+(file.Bytes-1)+"/"+file.Bytes))throw new Exception("Server returned an invalid resume range.");
       // ContentLength must equal the remaining bytes, 4000 in that example.
       if(resp.ContentLength!=file.Bytes-offset)throw new Exception("Download length does not match release.");
       using(FileStream output=new FileStream(part,FileMode.Append,FileAccess.Write,FileShare.None)){
       byte[] b=new byte[32768];int read;Stopwatch speed=Stopwatch.StartNew();long session=0;
       // Progress is reported when the file completes or when this chunk crosses a 1 MiB boundary;
       // speed counts only bytes received in this session.
       while((read=input.Read(b,0,b.Length))>0){ct.ThrowIfCancellationRequested();if(output.Length+read>file.Bytes)throw new Exception("Oversized download.");output.Write(b,0,read);session+=read;if(output.Length==file.Bytes||output.Length%1048576<read)Report("Downloading "+file.Path,((done+output.Length)/1048576.0).ToString("0.0")+" / "+(total/1048576.0).ToString("0.0")+" MB • "+(session/Math.Max(.1,speed.Elapsed.TotalSeconds)/1024).ToString("0")+" KB/s",total==0?0:(int)((done+output.Length)*100/total));}}}
     }
     // A failed final check discards the part, so the next attempt starts from zero.
     if(!Common.Valid(part,file)){if(File.Exists(part))File.Delete(part);throw new Exception("File verification failed. Check again to retry.");}
     if(File.Exists(final))File.Delete(final);File.Move(part,final);done+=file.Bytes;
    }
   }
  }finally{if(token!=null){try{TextRequest("/leave?ticket="+token,"POST");}catch{}}}
  ct.ThrowIfCancellationRequested();Report("Installing verified release","Preparing a separate version; keeping older versions…",98);
  // Each install gets a new folder named from the Id and a random GUID, so earlier versions stay
  // untouched.
  string versionsDir=Path.Combine(root,"versions");Directory.CreateDirectory(versionsDir);string version=Path.Combine(versionsDir,manifest.Id+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(version);
  foreach(Entry file in manifest.Files){
   // Manifest paths use '/' and are mapped to the OS separator, and each copy is checked against
   // its entry.
   ct.ThrowIfCancellationRequested();string target=Path.Combine(version,file.Path.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(Path.Combine(cache,file.Hash),target);if(!Common.Valid(target,file))throw new Exception("Installed file verification failed.");
  }
  File.WriteAllText(Path.Combine(version,"release.json"),Common.Json().Serialize(manifest));active=version;
  // current.txt is first written to a temp file and then swapped in with File.Replace, which keeps
  // the previous record as a uniquely named .bak.
  string tmpRecord=record+".tmp";File.WriteAllText(tmpRecord,active);if(File.Exists(record))File.Replace(tmpRecord,record,record+"."+Guid.NewGuid().ToString("N")+".bak");else File.Move(tmpRecord,record);
 }
 void Play(){
  try{
   // Does nothing before a successful update or while a client started earlier is still running.
   if(active==null||(game!=null&&!game.HasExited))return;string settings=Path.Combine(root,"settings.json");
   // Created only when missing; backslashes in the GameData path are doubled so the JSON string
   // stays valid.
   if(!File.Exists(settings))File.WriteAllText(settings,"{\"ip\":\"203.0.113.10\",\"port\":2593,\"clientversion\":\"7.0.118.46\",\"ultimaonlinedirectory\":\""+Path.Combine(active,"GameData").Replace("\\","\\\\")+"\",\"maps_layouts\":\""+MapLayouts+"\",\"saveaccount\":false}");
   game=Process.Start(new ProcessStartInfo(Path.Combine(active,"ClassicUO.exe"),"-ip 203.0.113.10 -port 2593 -maps_layouts "+MapLayouts+" -settings \""+settings+"\" -uopath \""+Path.Combine(active,"GameData")+"\" -profilespath \""+Path.Combine(root,"Profiles")+"\""){WorkingDirectory=active});
  }catch(Exception e){status.Text=e.Message;}
 }
 [STAThread]static void Main(string[] args){
  // A named local mutex allows one running instance, and a second one returns at once.
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;bool created;using(new Mutex(true,"Local\\MoonlitUpdater",out created)){if(!created)return;Application.EnableVisualStyles();Launcher main=new Launcher();
  // Test mode needs a loopback feed and a data folder. It pumps UI messages until the update
  // finishes, writes the final status lines to test-result.txt, and sets exit code 0 only if an
  // active version was set.
  if(args.Length==3&&args[0]=="--test-update"){if(!new Uri(args[1]).IsLoopback)throw new Exception("Test mode requires localhost.");main.feed=args[1];main.root=Path.GetFullPath(args[2]);Directory.CreateDirectory(main.root);main.Show();Task operation=main.UpdateClient();while(!operation.IsCompleted){Application.DoEvents();Thread.Sleep(10);}File.WriteAllText(Path.Combine(main.root,"test-result.txt"),main.status.Text+"\n"+main.detail.Text);Environment.ExitCode=main.active==null?1:0;main.Close();}
  else if(args.Length==2&&args[0]=="--screenshot"){main.Show();Application.DoEvents();using(Bitmap b=new Bitmap(main.Width,main.Height)){main.DrawToBitmap(b,new Rectangle(0,0,main.Width,main.Height));b.Save(args[1]);}main.Close();}
  else Application.Run(main);}}}
/// <summary>
/// One manifest entry: a '/'-separated relative path, the hash that names its cache object, and its
/// exact size in bytes.
/// </summary>
public class Entry{public string Path;public string Hash;public long Bytes;}
/// <summary>
/// Deserialized from /manifest and saved as release.json inside each installed version.
/// </summary>
public class Manifest{public int Schema;public string Id,Channel;public Entry[] Files;public string Signature;}
