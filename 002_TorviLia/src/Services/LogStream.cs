/*
 * Receives JSON events over a WebSocket and raises events for log lines, state changes and
 * crashes. ConnectAsync opens the socket and starts a receive loop that hands each whole message
 * to Dispatch. Dispose cancels the shared token and disposes the socket, which ends the loop.
 */
using System;
using System.Text; using System.Threading; using System.Threading.Tasks; using System.Text.Json; using System.Net.WebSockets;
namespace TorviLia.Services;
public sealed class LogStream:IDisposable{ public event Action<string>? OnLog; public event Action<string>? OnState; public event Action? OnCrash;
 readonly ClientWebSocket _ws=new();readonly CancellationTokenSource _cts=new();readonly string _url;
 public LogStream(string url){_url=url;}
 /// <summary>
 /// Returns once connected; the loop runs on the thread pool, so subscribers are called from there.
 /// </summary>
 public async Task ConnectAsync(){await _ws.ConnectAsync(new Uri(_url),_cts.Token);_=Task.Run(ReceiveLoop);}
 record EventDto(string? type,string? state,string? line,string? error);
 async Task ReceiveLoop(){var buf=new byte[16384];var sb=new StringBuilder();var dec=Encoding.UTF8.GetDecoder();var chars=new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];try{
   // Chunks accumulate until EndOfMessage, so a message larger than the 16384-byte buffer is
   // dispatched as one JSON string. The decoder keeps a character split across two chunks whole.
   while(_ws.State==WebSocketState.Open&&!_cts.IsCancellationRequested){var r=await _ws.ReceiveAsync(new ArraySegment<byte>(buf),_cts.Token);if(r.MessageType==WebSocketMessageType.Close)break;sb.Append(chars,0,dec.GetChars(buf,0,r.Count,chars,0,r.EndOfMessage));if(r.EndOfMessage){ var json=sb.ToString();sb.Clear(); Dispatch(json);}}
  }catch{}}
 void Dispatch(string json){try{var d=JsonSerializer.Deserialize<EventDto>(json);if(d==null)return;
   // A "ready" event is reported as state "running"; unknown types, missing fields and unparsable
   // JSON are dropped.
   switch(d.type){case"log":if(d.line!=null)OnLog?.Invoke(d.line);break;case"state":if(d.state!=null)OnState?.Invoke(d.state);break;case"ready":OnState?.Invoke("running");break;case"crash":OnCrash?.Invoke();break;
  }}catch{}}
 public void Dispose(){_cts.Cancel();try{_ws.Dispose();}catch{}}
}
