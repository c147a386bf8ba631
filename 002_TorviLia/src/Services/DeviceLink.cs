using System.Diagnostics;using System.Net;using System.Collections.Specialized;using System.Text;
namespace TorviLia.Services;
/// <summary>Browser deep-link: loopback server + open browser → returns enroll token.</summary>
public static class DeviceLink{
 public static async Task<(string enrollToken,string wsUrl)> LinkViaBrowserAsync(string hubUrl,CancellationToken ct=default){
  var listener=new HttpListener();int port=0;
  // Tries ports 53120 through 53179 in order and skips any port that fails to start, so the first
  // free port wins. A failed Start closes the listener, so the next port gets a new one.
  for(int p=53120;p<53180;p++){try{listener.Prefixes.Clear();listener.Prefixes.Add($"http://127.0.0.1:{p}/");listener.Start();port=p;break;}catch{listener=new HttpListener();continue;}}
  if(port==0)throw new Exception("No free local port for sign-in.");
  // The finally block stops the listener on every exit path, including timeout and cancellation.
  try{
   var cbUrl=$"http://127.0.0.1:{port}/callback";
   var url=hubUrl.TrimEnd('/')+"/device/authorize?callback="+Uri.EscapeDataString(cbUrl);
   Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
   using var timeoutCts=CancellationTokenSource.CreateLinkedTokenSource(ct);
   timeoutCts.CancelAfter(TimeSpan.FromMinutes(3));
   var getCtx=listener.GetContextAsync();
   // The delay never completes by itself. It ends only when the linked token cancels, after three
   // minutes or when the caller cancels, and WhenAny returns whichever task finishes first.
   var completed=await Task.WhenAny(getCtx,Task.Delay(Timeout.Infinite,timeoutCts.Token));
   if(completed!=getCtx)throw new Exception("Sign-in timed out.");
   var ctx=await getCtx;
   var q=ctx.Request.QueryString;
   // Missing query values become empty strings, so callers get empty rather than null.
   string token=q["enrollToken"]??"";
   string wsUrl=q["wsUrl"]??"";
   var html=Encoding.UTF8.GetBytes("<!doctype html><html><body style='background:#0A0A0C;color:#fff;font-family:system-ui;text-align:center;padding-top:80px'><h2 style='color:#D10404'>Almost done</h2><p>Return to the TorviLia app — it's finishing the link now.</p><script>setTimeout(function(){window.close()},1500)</script></body></html>");
   ctx.Response.ContentType="text/html";ctx.Response.ContentLength64=html.Length;await ctx.Response.OutputStream.WriteAsync(html,0,html.Length);ctx.Response.Close();
   return(token,wsUrl);
  }finally{try{listener.Stop();}catch{}}
 }
}
