/*
 * Sends an allow-listed set of read queries to a regional node, and reports not-ok whenever that
 * node can't be used so the caller can read from the primary instead. ConfigureAsync gets
 * candidate nodes through the query delegate, probes them in parallel, keeps the fastest healthy
 * one and opens a ticket for it through the mutate delegate. TryQueryAsync posts reads with that
 * ticket. NotifyWrite keeps reads off the node for a short time after a write and voids answers
 * that raced the write. Failures set _retryAt, which suspends regional reads until it passes.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
namespace Cydario.Core;
using Query=Func<string,object?,Task<JsonNode?>>;
public sealed class RegionalReadClient:IDisposable{
 static readonly HashSet<string> Paths=new(){"messages.get","messages.getThread","messages.refreshWindow","communities.sync","dms.get","relationships.get","userData.get","dms.groupState","messages.getOne",
 "messages.getPinned","messages.getMentionTargets","threads.getState","regional.businessState"};
 /// <summary>
 /// NotifyWrite counts a path as a business write when its first dot-separated segment is in this
 /// set.
 /// </summary>
 static readonly HashSet<string> BusinessMutationRoots=new(){"messages","channels","communities","roles","users","userData","notifications","relationships","dms","threads","emojis","categories"};
 readonly HttpClient _http;readonly Query _query;readonly Func<string,object?,Task<JsonNode?>> _mutate;readonly CancellationToken _lifetime;
 /// <summary>
 /// _retryAt and the endpoint expiry are Unix milliseconds. _primaryUntil uses
 /// Environment.TickCount64 instead. _configuring is a 0/1 flag that lets only one ConfigureAsync
 /// run at a time.
 /// </summary>
 ReadEndpoint? _endpoint;long _retryAt,_primaryUntil,_writeRevision;int _configuring;volatile bool _disposed;
 /// <summary>
 /// A null path always counts as a write. "messages.send" counts because its root is "messages".
 /// Any other "others.*" path is ignored. Bumping the revision makes in-flight reads drop their
 /// results.
 /// </summary>
 public void NotifyWrite(string? path=null){if(path!=null&&!BusinessMutationRoots.Contains(path.Split('.')[0])&&path!="others.updateSettings")return;Interlocked.Increment(ref _writeRevision);Interlocked.Exchange(ref _primaryUntil,Environment.TickCount64+500);}
 /// <summary>
 /// Returns "" unless the endpoint exists, hasn't expired and no retry wait is pending.
 /// </summary>
 public string ActiveNode{get{var e=Volatile.Read(ref _endpoint);var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();return _disposed||e==null||now>=e.ExpiresAt||now<Interlocked.Read(ref _retryAt)?"":e.Name;}}
 public RegionalReadClient(Query query,Func<string,object?,Task<JsonNode?>> mutate,CancellationToken lifetime,HttpClient? http=null){_query=query;_mutate=mutate;_lifetime=lifetime;_http=http??new(new SocketsHttpHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(1.2)};}
 /// <summary>
 /// A caller that finds a run already in progress returns at once instead of waiting for it.
 /// </summary>
 public async Task ConfigureAsync(){if(_disposed||_lifetime.IsCancellationRequested||Interlocked.Exchange(ref _configuring,1)!=0)return;try{
  var rows=await _query("regional.nodes",null);var candidate=Json.Arr(rows).Where(row=>row!=null).Take(8).Select(async row=>{
    // Any rejected URL, failed probe or exception becomes a default tuple with a null row, which
    // the selection drops. Each probe gets 600 ms, and its elapsed time ranks the candidates.
    try{var raw=Json.Str(row!["url"],"");var endpoint=ServerConnection.ValidateServer(raw);if(!Uri.TryCreate(raw,UriKind.Absolute,out var uri)||uri.AbsolutePath!="/"||uri.Query.Length>0||uri.Fragment.Length>0)return default((JsonNode?,Uri,double));using var timeout=CancellationTokenSource.CreateLinkedTokenSource(_lifetime);timeout.CancelAfter(TimeSpan.FromMilliseconds(600));var watch=System.Diagnostics.Stopwatch.StartNew();using var response=await _http.GetAsync(new Uri(endpoint,"/healthz"),HttpCompletionOption.ResponseHeadersRead,timeout.Token);return response.IsSuccessStatusCode?(row,endpoint,watch.Elapsed.TotalMilliseconds):default((JsonNode?,Uri,double));}
    catch{return default((JsonNode?,Uri,double));}
  }).ToArray();var probes=await Task.WhenAll(candidate);var selected=probes.Where(probe=>probe.Item1!=null).OrderBy(probe=>probe.Item3).FirstOrDefault();if(selected.Item1==null||_disposed||_lifetime.IsCancellationRequested)return;
  // The opened node's URL must equal the probed one, or the ticket is not used.
  var opened=await _mutate("regional.open",new{nodeId=Json.Str(selected.Item1!["id"],"")});if(_disposed||_lifetime.IsCancellationRequested||Json.Str(opened?["node"]?["url"],"")!=Json.Str(selected.Item1!["url"],""))return;
  var ticket=Json.Str(opened?["ticket"],"");var expiresAt=opened==null?0:Json.Long(opened["expiresAt"],0);
  // The ticket must be 64 lowercase hex characters and must not already be expired.
  if(ticket.Length!=64||!ticket.All(c=>c is >= 'a' and <= 'f' or >= '0' and <= '9')||expiresAt<=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())return;
  Volatile.Write(ref _endpoint,new(selected.Item2,ticket,Json.Str(selected.Item1!["name"],""),expiresAt));Interlocked.Exchange(ref _retryAt,0);
 }catch{_retryAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+30000;} finally{var e=Volatile.Read(ref _endpoint);var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();if(e==null||e.ExpiresAt<=now){if(!_disposed)Interlocked.Exchange(ref _retryAt,Math.Max(Interlocked.Read(ref _retryAt),now+60000));}Interlocked.Exchange(ref _configuring,0);}}
 public async Task<(bool Ok,JsonNode? Data)> TryQueryAsync(string path,object? input,CancellationToken cancellationToken){
  // The write revision is read before any await so that a write during the request is detected. A
  // missing or expired endpoint starts a background reconfigure and returns not-ok without
  // waiting.
  if(!Paths.Contains(path)||_disposed||_lifetime.IsCancellationRequested)return(false,null);var startedWrite=Interlocked.Read(ref _writeRevision);if(Environment.TickCount64<Interlocked.Read(ref _primaryUntil))return(false,null);var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();if(now<Interlocked.Read(ref _retryAt))return(false,null);var endpoint=Volatile.Read(ref _endpoint);if(endpoint==null||now>=endpoint.ExpiresAt){_=ConfigureAsync();return(false,null);}
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,_lifetime);timeout.CancelAfter(TimeSpan.FromSeconds(1.2));
  // Responses over 8 MiB are refused using the declared length first.
  try{using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(endpoint.Url,"/read"));request.Content=JsonContent.Create(new JsonObject{["ticket"]=endpoint.Ticket,["operation"]=new JsonObject{["path"]=path,["input"]=input==null?null:Json.Node(input)}});using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);if(!response.IsSuccessStatusCode)throw new HttpRequestException();var length=response.Content.Headers.ContentLength;if(length is>8388608)throw new HttpRequestException();
   // The cap is also checked while reading, because the length header may be absent or wrong.
   await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);using var buffered=new MemoryStream();var chunk=new byte[16384];int count;while((count=await stream.ReadAsync(chunk,timeout.Token))>0){if(buffered.Length+count>8388608)throw new HttpRequestException();buffered.Write(chunk,0,count);}
   // The result is discarded if a write happened, the endpoint changed or was disposed, or the
   // body lacks a "data" member.
   buffered.Position=0;var value=await JsonNode.ParseAsync(buffered,cancellationToken:timeout.Token);if(_disposed||startedWrite!=Interlocked.Read(ref _writeRevision)||endpoint!=Volatile.Read(ref _endpoint)||value is not JsonObject{} root||!root.ContainsKey("data"))return(false,null);return(true,root["data"]?.DeepClone());
  }catch when(!cancellationToken.IsCancellationRequested&&!_lifetime.IsCancellationRequested){if(endpoint==Volatile.Read(ref _endpoint))Interlocked.Exchange(ref _retryAt,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+15000);return(false,null);}
 }
 /// <summary>
 /// Clearing the endpoint makes in-flight reads fail the endpoint comparison in TryQueryAsync. The
 /// HttpClient is disposed even when the caller supplied it.
 /// </summary>
 public void Dispose(){_disposed=true;Volatile.Write(ref _endpoint,null);_http.Dispose();}
 sealed record ReadEndpoint(Uri Url,string Ticket,string Name,long ExpiresAt);
}
