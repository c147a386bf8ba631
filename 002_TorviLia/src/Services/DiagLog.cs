/*
 * Keeps recent timestamped event lines in memory under a lock and notifies subscribers after each
 * write.
 */
namespace TorviLia.Services;
/// <summary>In-memory ring buffer of app events.</summary>
public sealed class DiagLog{
 public static DiagLog Current{get;}=new();
 readonly object _gate=new();readonly List<string> _lines=new();
 public event Action<string>? LineAdded;
 DiagLog(){}
 public IReadOnlyList<string> Snapshot(){lock(_gate)return _lines.ToArray();}
 public void Write(string source,string message){
  var line=$"[{DateTime.Now:HH:mm:ss}] [{source}] {message}";
  // Reaching 2001 lines drops the oldest 500, leaving 1501.
  lock(_gate){_lines.Add(line);if(_lines.Count>2000)_lines.RemoveRange(0,500);}
  LineAdded?.Invoke(line);
 }
}
