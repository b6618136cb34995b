/*
 * Self-checking test driver for the desktop client's policy, routing-config, proxy-restore,
 * connection and update code, run in process instead of through a test framework. Run executes
 * every case in sequence. Check counts and prints a pass, or throws with the case name, so the
 * first failure ends the run. Reject treats only InvalidOperationException as the expected
 * refusal. The Policy and Outbounds fixtures feed most config cases, and the private helper tests
 * are called from Run at fixed points. Some cases touch real machine state: loopback sockets,
 * DPAPI, the current WinINET proxy settings and, when present, the packaged TUN engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class OwnerTests {
  /// <summary>
  /// Running total of passed checks shared by every helper; Run also adds the startup suite's count
  /// before printing it.
  /// </summary>
  private static int Passed;
  /// <summary>
  /// A failure throws a plain Exception carrying the case name, so no later case runs and the first
  /// broken expectation is what gets reported.
  /// </summary>
  private static void Check(bool value,string name){if(!value)throw new Exception(name);Passed++;Console.WriteLine("PASS "+name);}
  /// <summary>
  /// Only InvalidOperationException counts as a rejection. Any other exception escapes and aborts
  /// the run, so a case fails both when nothing is thrown and when the refusal uses a different
  /// exception type.
  /// </summary>
  private static void Reject(Action action,string name){bool rejected=false;try{action();}catch(InvalidOperationException){rejected=true;}Check(rejected,name);}
  /// <summary>
  /// Builds a dictionary from alternating keys and values, the same shape the code under test reads
  /// from decoded JSON.
  /// </summary>
  private static Dictionary<string,object> O(params object[] pairs){return WindowsOwner.Obj(pairs);}
  /// <summary>
  /// Models three proxy states: unowned (before the app), owned (what the app wrote) and the
  /// current one. RestoreOptions(current, owned, unowned) returns the settings to write back, and
  /// an empty result means the current settings stay untouched.
  /// </summary>
  private static void ProxyRestoreTest(){
    var unowned=O("flags",5,"server","","pac","https://old.invalid/auto.pac","bypass","old-bypass");
    var owned=O("flags",3,"server","http=127.0.0.1:10808;https=127.0.0.1:10808","pac","","bypass","app-bypass");
    // When the current settings still equal what the app wrote, the whole unowned snapshot must
    // come back.
    Check(SystemProxy.Equal(SystemProxy.RestoreOptions(owned,owned,unowned),unowned),"full proxy restore when owned settings are unchanged");
    // Someone else changed bypass, PAC and flags but kept the app's server entry. The expected
    // result has only two keys: an empty server, and flags 13 built from the changed value 11.
    var changedBypass=WindowsOwner.Clone(owned);changedBypass["bypass"]="external-bypass";changedBypass["pac"]="https://new.invalid/auto.pac";changedBypass["flags"]=11;
    var restored=SystemProxy.RestoreOptions(changedBypass,owned,unowned);
    Check(restored.Count==2&&WindowsOwner.Text(restored,"server","")==""&&WindowsOwner.Number(restored,"flags")==13,"restore stale proxy and preserve changed bypass, PAC and auto-detect flag");
    // Only the https part still points at the app's loopback endpoint, so the result must keep
    // just the outside http entry.
    changedBypass["server"]="http=outside.invalid:8080;https=127.0.0.1:10808";restored=SystemProxy.RestoreOptions(changedBypass,owned,unowned);
    Check(restored.Count==1&&WindowsOwner.Text(restored,"server","")=="http=outside.invalid:8080","partial proxy replacement detaches only the stale application endpoint");
    // The bare host:port form without protocol prefixes must also be recognised as the app's
    // endpoint and cleared.
    changedBypass["server"]="127.0.0.1:10808";Check(WindowsOwner.Text(SystemProxy.RestoreOptions(changedBypass,owned,unowned),"server","")=="","shorthand stale proxy is restored too");
    // No part of the server points at the app any more, so no restore entry may be produced.
    changedBypass["server"]="outside.invalid:8080";Check(SystemProxy.RestoreOptions(changedBypass,owned,unowned).Count==0,"fully replaced third-party proxy stays untouched");
  }
  /// <summary>
  /// The stream already holds one byte (9) before the download starts, so the start offset under
  /// test is 1, not 0.
  /// </summary>
  private static void ReleaseFallbackTest(){
    Tuple<string,string>[] endpoints={Tuple.Create("first.invalid","first"),Tuple.Create("second.invalid","second")};
    using(var output=new MemoryStream()){
      var attempts=new List<string>();var offsets=new List<long>();output.WriteByte(9);
      // The first endpoint writes one byte and then fails mid-transfer with EndOfStreamException.
      // The second endpoint must find the stream cut back to position 1 and length 1.
      WindowsOwner.ReceiveReleaseFromEndpoints(endpoints,output,CancellationToken.None,offset=>offsets.Add(offset),endpoint=>{
        attempts.Add(endpoint.Item1);if(endpoint.Item2=="first"){output.WriteByte(1);throw new EndOfStreamException();}
        Check(output.Position==1&&output.Length==1,"alternate updater endpoint restarts at original stream offset");output.WriteByte(2);});
      // Offsets must be exactly one report of 0, so progress is reset for the retry and the failed
      // partial count is dropped. The final content 9,2 shows the stray byte 1 was removed.
      Check(attempts.SequenceEqual(new[]{"first.invalid","second.invalid"})&&offsets.SequenceEqual(new long[1])&&output.ToArray().SequenceEqual(new byte[]{9,2}),"alternate updater endpoint never appends partial bytes or keeps stale progress");
      attempts.Clear();bool identityFailure=false;
      // An AuthenticationException from the first endpoint must propagate after that one attempt,
      // so the second endpoint is never tried.
      try{WindowsOwner.ReceiveReleaseFromEndpoints(endpoints,output,CancellationToken.None,null,endpoint=>{attempts.Add(endpoint.Item1);throw new AuthenticationException();});}
      catch(AuthenticationException){identityFailure=true;}
      Check(identityFailure&&attempts.Count==1,"TLS identity failure never falls back to another update endpoint");
    }
  }
  /// <summary>
  /// The policy is valid at now: issued 10 seconds ago and expiring in 3600, a 3610-second lifetime
  /// the cache cases rely on. Each usage maps an "iran" route and a default route, and iran-ip
  /// reverses the other two.
  /// </summary>
  internal static Dictionary<string,object> Policy(long now){
    return O("schema_version",1,"version",1,"issued_at",now-10,"expires_at",now+3600,
      "dns",O("servers",new object[]{O("address","1.1.1.1","protocol","udp","route","direct","timeout_ms",2000)},"query_strategy","UseIP"),
      "routing",O("domain_strategy","IPOnDemand","direct_strategy","ForceIP","modes",O("general",O("iran","direct","default","proxy"),"gaming",O("iran","direct","default","proxy"),"iran-ip",O("iran","proxy","default","direct"))));
  }
  /// <summary>
  /// Four outbounds tagged proxy, direct, block and dns-out. Cases mutate the result to inject
  /// unsafe options, so each call builds a new object graph.
  /// </summary>
  internal static object[] Outbounds(){
    return new object[]{O("tag","proxy","protocol","vless","settings",O("vnext",new object[]{O("address","example.invalid","port",443,"users",new object[]{O("id","00000000-0000-4000-8000-000000000000","encryption","none")})}),"streamSettings",O("network","tcp","security","tls","tlsSettings",O("serverName","example.invalid"))),
      O("tag","direct","protocol","freedom","settings",O("domainStrategy","ForceIP")),O("tag","block","protocol","blackhole"),O("tag","dns-out","protocol","dns")};
  }
  /// <summary>
  /// Runs a loopback server that acts as the HTTP proxy for MeasureDelay. Status 204 expects two
  /// timed samples; any other status expects a rejection.
  /// </summary>
  private static void DelayProbeTest(int status){
    // Port 0 lets the system choose a free port, which is read back after Start.
    var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();int port=((IPEndPoint)listener.LocalEndpoint).Port;
    var samples=new List<long>();int requests=0;
    // AcceptTcpClient runs only once, so the second request must arrive on the same connection. A
    // closed stream or a header longer than 8192 characters makes the server task throw.
    var server=Task.Run(delegate{using(var client=listener.AcceptTcpClient()){client.ReceiveTimeout=3000;using(var stream=client.GetStream()){
      for(int index=0;index<2;index++){var request=new StringBuilder();while(!request.ToString().EndsWith("\r\n\r\n")){int value=stream.ReadByte();if(value<0||request.Length>8192)throw new Exception("probe did not reuse connection");request.Append((char)value);}
      // The absolute URL in the request line shows the probe was sent to this port as a proxy
      // request, not sent straight to the host.
      if(!request.ToString().StartsWith("GET http://zalvinex-probe.invalid/generate_204 "))throw new Exception("proxy request was bypassed");requests++;
      // The first reply waits 250 ms and the second 35 ms, so the warm second sample should be
      // smaller. The keep-alive header lets the client reuse the socket.
      Thread.Sleep(index==0?250:35);byte[] response=Encoding.ASCII.GetBytes("HTTP/1.1 "+status+" Test\r\nContent-Length: 0\r\nConnection: keep-alive\r\n\r\n");stream.Write(response,0,response.Length);stream.Flush();}}}});
    try{
      if(status==204){long v=WindowsOwner.MeasureDelay("http://zalvinex-probe.invalid/generate_204",port,CancellationToken.None,(index,elapsed)=>samples.Add(elapsed));
        Check(server.Wait(4000)&&requests==2,"two GETs reuse one proxy connection");
        // With samples near 250 and 35 ms, the returned value must be the smaller one. Requiring
        // samples[0] >= 200 shows the timing spans the server's wait.
        Check(samples.Count==2&&v==samples.Min()&&samples[0]>=200&&samples[1]<samples[0],"delay reports minimum warm sample excluding pause");
      }else{Reject(()=>WindowsOwner.MeasureDelay("http://zalvinex-probe.invalid/generate_204",port,CancellationToken.None,null),"reject redirect and invalid probe status");
        Check(server.Wait(4000)&&requests==2,"invalid status is not a latency sample");}
    }finally{listener.Stop();}
  }
  private static void TunEngineTest(){
    // When the engine is not next to the test binary, this whole section is skipped and adds no
    // passes.
    string engine=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"sing-box.exe");if(!File.Exists(engine))return;
    // The engine file's hash must equal the pinned hex digest. The dashes that BitConverter
    // inserts are removed, and case is ignored.
    using(var sha=SHA256.Create())using(var file=File.OpenRead(engine))Check(BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").Equals("69CF3FA97B27081FF06DE46831225BBAD30716F0F6196E6145EF784723F0CCBF",StringComparison.OrdinalIgnoreCase),"packaged TUN engine matches pinned SHA-256");
    using(var process=Process.Start(new ProcessStartInfo(engine,"version"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true})){
      string output=process.StandardOutput.ReadToEnd();process.WaitForExit();
      Check(process.ExitCode==0&&output.Contains("sing-box version 1.13.12")&&output.Contains("with_gvisor"),"packaged TUN engine runs with the required version and gVisor");
    }
    // First throws if no non-loopback interface is up, so this section needs a live adapter. Its
    // name is passed into every generated config.
    var alias=NetworkInterface.GetAllNetworkInterfaces().First(x=>x.OperationalStatus==OperationalStatus.Up&&x.NetworkInterfaceType!=NetworkInterfaceType.Loopback).Name;
    var path=Path.GetTempFileName();
    // Each mode's config is written to the same temporary file and validated by the engine's check
    // command. Stderr is appended to the case name, so a refusal shows the engine's own message.
    try{foreach(string mode in new[]{"all","allow","exclude"}){File.WriteAllText(path,WindowsOwner.Encode(WindowsTun.Config(10808,mode,new[]{@"C:\Apps\browser.exe"},alias)));
      using(var process=Process.Start(new ProcessStartInfo(engine,"check -c \""+path+"\""){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true})){string error=process.StandardError.ReadToEnd();process.WaitForExit();Check(process.ExitCode==0,"packaged TUN engine accepts canonical "+mode+" configuration: "+error);}}}
    finally{File.Delete(path);}
  }
  internal static int Run(){
    // Validate must not throw on the fresh policy; Check(true) only records the pass.
    long now=WindowsOwner.Now;var policy=Policy(now);DesktopPolicy.Validate(policy);Check(true,"valid fresh policy");
    // Loopback, private, link-local, shared, benchmark, documentation, IPv6 loopback and
    // documentation, IPv4-mapped, and a zero-padded octet must all be refused as DNS server
    // addresses.
    foreach(string address in new[]{"127.0.0.1","10.1.2.3","192.168.1.1","169.254.1.1","100.64.1.1","198.18.1.1","203.0.113.1","::1","2001:db8::1","::ffff:1.1.1.1","1.1.1.01"})Reject(()=>DesktopPolicy.PublicAddress(address),"reject private/special DNS "+address);
    // Accept takes (incoming, previous). A previous version 2 makes the incoming version 1 a
    // rollback.
    var previous=WindowsOwner.Clone(policy);previous["version"]=2;Reject(()=>DesktopPolicy.Accept(policy,previous),"policy rollback");
    // Same version with different content must be refused as a mutation.
    var changed=WindowsOwner.Clone(policy);WindowsOwner.Map(changed["dns"])["query_strategy"]="UseIPv4";Reject(()=>DesktopPolicy.Accept(changed,policy),"same-version mutation");
    // A JSON encode/decode round trip must still count as equal content, so serialisation
    // differences are not mistaken for a mutation.
    var canonical=WindowsOwner.Decode(WindowsOwner.Encode(policy));DesktopPolicy.Accept(canonical,policy);Check(true,"canonical policy equality");
    // expires_at equal to issued_at gives a zero lifetime.
    var malformed=WindowsOwner.Clone(policy);malformed["expires_at"]=malformed["issued_at"];Reject(()=>DesktopPolicy.Accept(malformed,policy),"reject zero lifetime");
    // 86401 seconds is one second past a day.
    malformed["expires_at"]=Convert.ToInt64(malformed["issued_at"])+86401L;Reject(()=>DesktopPolicy.Accept(malformed,policy),"reject lifetime beyond one day");
    // Transport snapshot with one endpoint that pins a connect IP and TLS name, and the same
    // 3610-second lifetime as the policy.
    var transport=O("schema_version",1,"version",1,"issued_at",now-10,"expires_at",now+3600,
      "endpoints",new object[]{O("url","https://panel.zalvinex.store/api/app/v1","connect_ip","1.1.1.1","tls_server_name","panel.zalvinex.store")});
    // Skews of minus a year, minus a minute, zero, plus two hours and plus a year show that cache
    // age is counted from local receipt. Server timestamps only fix the lifetime, not the clock
    // reading.
    foreach(long skew in new long[]{-31536000L,-60L,0,7200L,31536000L}){
      long localNow=now+skew;
      DesktopPolicy.Accept(policy,null);
      var cachedPolicy=DesktopPolicy.Remember(policy,localNow);
      // Lifetime is expires_at minus issued_at: (now+3600) - (now-10) = 3610. At receipt+3609 the
      // entry is still usable.
      Check(DesktopPolicy.Cached(cachedPolicy,localNow+3609)!=null,"connection cache lifetime uses localNow receipt "+skew);
      // At exactly receipt+3610 it has expired, so the upper bound is exclusive.
      Reject(()=>DesktopPolicy.Cached(cachedPolicy,localNow+3610),"connection cache expires at exact lifetime "+skew);
      // A local time one second before receipt means the clock went back, and the entry is
      // refused.
      Reject(()=>DesktopPolicy.Cached(cachedPolicy,localNow-1),"clock rollback invalidates cached policy "+skew);
      // Remembering the same accepted policy with an earlier receipt (localNow-3600) renews it.
      // The read at localNow-3599 falls one second after that receipt.
      DesktopPolicy.Accept(policy,cachedPolicy);cachedPolicy=DesktopPolicy.Remember(policy,localNow-3600);
      Check(DesktopPolicy.Cached(cachedPolicy,localNow-3599)!=null,"fresh policy renews after clock rollback "+skew);
      DesktopPolicy.AcceptTransport(transport,null);
      var cachedTransport=DesktopPolicy.Remember(transport,localNow);
      Check(DesktopPolicy.CachedTransport(cachedTransport,localNow+3609)[0].Item2=="1.1.1.1","transport cache uses receipt "+skew);
      // Once expired, the transport cache must fall back to the built-in seed endpoint instead of
      // throwing.
      Check(DesktopPolicy.CachedTransport(cachedTransport,localNow+3610)[0].Item2=="203.0.113.10","expired transport falls back to seed "+skew);
    }
    // A raw policy with no recorded receipt must be refused; no receipt time is invented for it.
    Reject(()=>DesktopPolicy.Cached(policy,now),"legacy connection cache never gets fabricated receipt");
    // A raw transport without a receipt yields the seed endpoint.
    Check(DesktopPolicy.CachedTransport(transport,now)[0].Item2=="203.0.113.10","legacy transport uses seed until fresh fetch");
    // Raw snapshots must still work as the previous baseline for version and content checks.
    DesktopPolicy.Accept(policy,policy);DesktopPolicy.AcceptTransport(transport,transport);Check(true,"legacy snapshots preserve version and content baseline");
    var shorter=WindowsOwner.Clone(policy);shorter["expires_at"]=Convert.ToInt64(shorter["issued_at"])+60;
    var shortCache=DesktopPolicy.Remember(shorter,now);Check(DesktopPolicy.Cached(shortCache,now+59)!=null,"shorter server lifetime retained");
    Reject(()=>DesktopPolicy.Cached(shortCache,now+60),"short cache expires at exact boundary");
    // A remembered entry must survive JSON persistence. After reload it still expires at the
    // 3610-second boundary and does not restart its lifetime.
    var persisted=WindowsOwner.Decode(WindowsOwner.Encode(DesktopPolicy.Remember(policy,now)));Check(DesktopPolicy.Cached(persisted,now+1)!=null,"cache survives JSON persistence and restart");
    Reject(()=>DesktopPolicy.Cached(persisted,now+3610),"restart never renews existing cache");
    // Same version and endpoints with shifted server timestamps are not a mutation.
    var serverTimeShift=WindowsOwner.Clone(transport);serverTimeShift["issued_at"]=now-20;serverTimeShift["expires_at"]=now+3500;
    DesktopPolicy.AcceptTransport(serverTimeShift,DesktopPolicy.Remember(transport,now));Check(true,"same-version transport accepts shifted server timestamps");
    // Changing only connect_ip at the same version counts as a mutation.
    var changedTransport=WindowsOwner.Clone(transport);WindowsOwner.Map(WindowsOwner.List(changedTransport["endpoints"])[0])["connect_ip"]="8.8.8.8";
    Reject(()=>DesktopPolicy.AcceptTransport(changedTransport,transport),"same-version endpoint change rejected");
    var rolledTransport=WindowsOwner.Clone(transport);rolledTransport["version"]=2;
    Reject(()=>DesktopPolicy.AcceptTransport(transport,rolledTransport),"reject transport version rollback");
    // The generation is read first. The task signals prepared and then waits for resume while the
    // main thread cancels, so the task's claim of the old generation must fail.
    int cancelledGeneration=WindowsOwner.ConnectionGeneration;using(var prepared=new ManualResetEventSlim())using(var resume=new ManualResetEventSlim()){
      var pending=Task.Run(()=>{prepared.Set();resume.Wait();try{WindowsOwner.ClaimConnection(cancelledGeneration);return false;}catch(InvalidOperationException){return true;}});prepared.Wait();WindowsOwner.CancelConnectionIntent(true);resume.Set();Check(pending.GetAwaiter().GetResult(),"disconnect invalidates a connection paused before claiming its generation");
    }int simultaneousGeneration=WindowsOwner.ConnectionGeneration;var contenders=Enumerable.Range(0,2).Select(_=>Task.Run(()=>{try{WindowsOwner.ClaimConnection(simultaneousGeneration);return 1;}catch(InvalidOperationException){return 0;}})).ToArray();Task.WaitAll(contenders);Check(contenders.Sum(x=>x.Result)==1,"only one pending connection can claim a generation");WindowsOwner.CancelConnectionIntent(true);
    // HTTP port 12345 and second port 0. The first inbound must listen on loopback and speak HTTP.
    var config=DesktopPolicy.Config(Outbounds(),"general",12345,DesktopPolicy.Remember(policy,now),now,0,true,"direct",null);var inbound=WindowsOwner.Map(WindowsOwner.List(config["inbounds"])[0]);
    Check(WindowsOwner.Text(inbound,"listen","")=="127.0.0.1" && WindowsOwner.Text(inbound,"protocol","")=="http","loopback HTTP only");
    // The first outbound in the generated config is the default route, which is proxy for the
    // general usage.
    Check(WindowsOwner.Text(WindowsOwner.Map(WindowsOwner.List(config["outbounds"])[0]),"tag","")=="proxy","general default proxy");
    var iran=DesktopPolicy.Config(Outbounds(),"iran-ip",12345,DesktopPolicy.Remember(policy,now),now,0,true,"direct",null);
    Check(WindowsOwner.Text(WindowsOwner.Map(WindowsOwner.List(iran["outbounds"])[0]),"tag","")=="direct","iran-ip default direct");
    // Three usages times two route values give six configs, each checked for rule order and
    // exceptions.
    foreach(string usage in new[]{"general","gaming","iran-ip"})foreach(string value in new[]{"direct","iran"}){
      var routed=DesktopPolicy.Config(Outbounds(),usage,12345,DesktopPolicy.Remember(policy,now),now,0,true,value,null);
      var rules=WindowsOwner.List(WindowsOwner.Map(routed["routing"])["rules"]).Select(WindowsOwner.Map).ToList();
      // Exact IPv4 and IPv6 list; SequenceEqual also fixes the order.
      var filterIps=new object[]{"10.10.34.34","10.10.34.35","10.10.34.36","2001:4188:2:600:10:10:34:34","2001:4188:2:600:10:10:34:35","2001:4188:2:600:10:10:34:36"};
      var video=rules.Single(row=>row.ContainsKey("ip")&&WindowsOwner.List(row["ip"]).SequenceEqual(filterIps));
      // The rule must sit at index 3, right after the dns-out rule at index 2, with no network or
      // port limits.
      Check(WindowsOwner.Text(video,"outboundTag","")=="proxy"&&!video.ContainsKey("network")&&!video.ContainsKey("port")&&rules.IndexOf(video)==3&&WindowsOwner.Text(rules[2],"outboundTag","")=="dns-out","filter IPs tunnel all ports after DNS dispatch and before Iran routes "+usage+"/"+value);
      var films=rules.Where(row=>row.ContainsKey("domain")&&WindowsOwner.List(row["domain"]).Contains("domain:filimo.com")).ToList();
      // The domain exception exists only when the value is "iran" or the usage is iran-ip. General
      // and gaming with "direct" must have none.
      bool iranException=value=="iran"||usage=="iran-ip";Check(films.Count==(iranException?1:0),"film exception eligibility "+usage+"/"+value);
      if(iranException){var filmException=films.Single();Check(WindowsOwner.List(filmException["domain"]).SequenceEqual(new object[]{"domain:filimo.com","domain:filmnet.ir","domain:namava.ir"})&&WindowsOwner.Text(filmException,"outboundTag","")=="proxy"&&!filmException.ContainsKey("network")&&!filmException.ContainsKey("port"),"film domains tunnel all ports and protocols "+usage+"/"+value);
        // Its index must be lower than both the Iranian domain rule and the Iranian IP rule.
        Check(rules.IndexOf(filmException)<rules.FindIndex(row=>row.ContainsKey("domain")&&WindowsOwner.List(row["domain"]).Contains("geosite:ir"))&&rules.IndexOf(filmException)<rules.FindIndex(row=>row.ContainsKey("ip")&&WindowsOwner.List(row["ip"]).Contains("geoip:ir")),"film exception precedes Iran bypass "+usage+"/"+value);}
      // The Iranian domain rule goes to proxy for iran-ip and to direct otherwise, matching the
      // policy's modes.
      Check(WindowsOwner.Text(rules.Single(row=>row.ContainsKey("domain")&&WindowsOwner.List(row["domain"]).Contains("geosite:ir")),"outboundTag","")==(usage=="iran-ip"?"proxy":"direct"),"other Iranian sites retain route "+usage+"/"+value);
      Check(WindowsOwner.Text(WindowsOwner.Map(WindowsOwner.List(routed["outbounds"])[0]),"tag","")==(usage=="iran-ip"?"direct":"proxy"),"default route preserved "+usage+"/"+value);
    }
    // Panel-supplied rules: one domain rule to block and one IP rule to proxy.
    var destinationRules=new object[]{O("type","field","domain",new object[]{"full:video.example.com"},"outboundTag","block"),O("type","field","ip",new object[]{"10.20.30.0/24","2001:4860::1"},"outboundTag","proxy")};
    var panel=DesktopPolicy.Config(Outbounds(),"iran-ip",12345,DesktopPolicy.Remember(policy,now),now,0,true,"direct",destinationRules);
    var panelRules=WindowsOwner.List(WindowsOwner.Map(panel["routing"])["rules"]).Select(WindowsOwner.Map).ToList();
    // Five rules in total, with the panel's two rules at indexes 3 and 4 in the order given and
    // with their own outbound tags.
    Check(panelRules.Count==5&&WindowsOwner.List(panelRules[3]["domain"]).SequenceEqual(new object[]{"full:video.example.com"})&&WindowsOwner.Text(panelRules[3],"outboundTag","")=="block"&&WindowsOwner.List(panelRules[4]["ip"]).SequenceEqual(new object[]{"10.20.30.0/24","2001:4860::1"}),"panel controls destination rule order and outbound");
    // Pointing a panel rule at dns-out must make Config refuse.
    destinationRules[0]=O("type","field","domain",new object[]{"full:video.example.com"},"outboundTag","dns-out");
    Reject(()=>DesktopPolicy.Config(Outbounds(),"iran-ip",12345,DesktopPolicy.Remember(policy,now),now,0,true,"direct",destinationRules),"reject local DNS dispatch in panel destination rules");
    // Any sockopt object, even an empty one, must be refused.
    var unsafeOutbounds=Outbounds();WindowsOwner.Map(WindowsOwner.Map(unsafeOutbounds[0])["streamSettings"])["sockopt"]=O();
    Reject(()=>DesktopPolicy.Config(unsafeOutbounds,"general",12345,DesktopPolicy.Remember(policy,now),now,0,true,"direct",null),"reject sockopt");
    var insecure=Outbounds();WindowsOwner.Map(WindowsOwner.Map(WindowsOwner.Map(insecure[0])["streamSettings"])["tlsSettings"])["allowInsecure"]=true;
    Reject(()=>DesktopPolicy.Config(insecure,"general",12345,DesktopPolicy.Remember(policy,now),now,0,true,"direct",null),"reject insecure TLS");
    // Outbound 1 is tagged direct; changing its protocol breaks the expected tag-protocol pairing.
    var invalid=Outbounds();WindowsOwner.Map(invalid[1])["protocol"]="vless";Reject(()=>DesktopPolicy.Config(invalid,"general",12345,DesktopPolicy.Remember(policy,now),now,0,true,"direct",null),"reject wrong protocol");
    Reject(()=>DesktopPolicy.Config(Outbounds(),"unknown",12345,DesktopPolicy.Remember(policy,now),now,0,true,"direct",null),"reject unknown usage");
    // Snapshot whose top-level selected id and revision match the listed connection.
    var selected=O("subscription",O("status",O("active",true)),"selected_server_available",true,"selected_server_id","chosen",
      "selected_config_revision","fresh-revision","connections",new object[]{O("id","chosen","config_revision","fresh-revision")});
    Check(WindowsOwner.Text(WindowsOwner.SelectedEntry(selected,"chosen"),"config_revision","")=="fresh-revision","connect accepts current selected snapshot without comparing previous least-loaded revision");
    // The top-level revision now differs from the entry's revision.
    var mixed=WindowsOwner.Clone(selected);mixed["selected_config_revision"]="old-revision";Reject(()=>WindowsOwner.SelectedEntry(mixed,"chosen"),"reject mismatched revision inside selected snapshot");
    var inactive=WindowsOwner.Clone(selected);WindowsOwner.Map(WindowsOwner.Map(inactive["subscription"])["status"])["active"]=false;Reject(()=>WindowsOwner.SelectedEntry(inactive,"chosen"),"reject inactive selected subscription");
    Reject(()=>WindowsOwner.SelectedEntry(selected,"another"),"reject different selected server");
    // An empty settings object yields the default port 10808.
    Check(WindowsOwner.LocalPort(O())==10808,"default local port matches v2rayN");
    Check(WindowsOwner.LocalPort(O("localProxyPort",10818))==10818,"accept custom local port");
    // Zero, above 65535, negative, a numeric string and a boolean are all refused, so both type
    // and range are checked.
    foreach(object value in new object[]{0,65536,-1,"10808",true}){
      Reject(()=>WindowsOwner.LocalPort(O("localProxyPort",value)),"reject invalid local proxy port");
    }
    // Binding an ephemeral loopback port makes sure the port is in use during the check.
    var occupiedPort=new TcpListener(IPAddress.Loopback,0);occupiedPort.Start();
    try{Reject(()=>WindowsOwner.CheckLocalPort(((IPEndPoint)occupiedPort.LocalEndpoint).Port),"reject occupied TCP proxy port");}
    finally{occupiedPort.Stop();}
    // A port held only by UDP must also be refused.
    using(var occupiedUdp=new UdpClient(new IPEndPoint(IPAddress.Loopback,0)))Reject(()=>WindowsOwner.CheckLocalPort(((IPEndPoint)occupiedUdp.Client.LocalEndPoint).Port),"reject occupied UDP proxy port");
    // Giving both ports the same value must produce a single socks inbound.
    var shared=DesktopPolicy.Config(Outbounds(),"general",10808,DesktopPolicy.Remember(policy,now),now,10808,true,"direct",null);
    Check(WindowsOwner.List(shared["inbounds"]).Length==1&&WindowsOwner.Text(WindowsOwner.Map(WindowsOwner.List(shared["inbounds"])[0]),"protocol","")=="socks","single mixed HTTP SOCKS port");
    var dual=DesktopPolicy.Config(Outbounds(),"general",12345,DesktopPolicy.Remember(policy,now),now,12346,true,"direct",null);var inbounds=WindowsOwner.List(dual["inbounds"]);
    // Every listener's destOverride list must match exactly, in this order.
    Check(inbounds.All(x=>WindowsOwner.List(WindowsOwner.Map(WindowsOwner.Map(x)["sniffing"])["destOverride"]).SequenceEqual(new object[]{"http","tls","quic","fakedns"})),"HTTP and SOCKS listeners sniff QUIC alongside HTTP TLS and FakeDNS");
    Check(inbounds.Length==2&&WindowsOwner.Text(WindowsOwner.Map(inbounds[1]),"protocol","")=="socks"&&WindowsOwner.Flag(WindowsOwner.Map(WindowsOwner.Map(inbounds[1])["settings"]),"udp"),"local SOCKS5 supports UDP alongside HTTP");
    Check(inbounds.All(x=>WindowsOwner.Text(WindowsOwner.Map(x),"listen","")=="127.0.0.1"),"all local listeners remain loopback only");
    // TUN config built for SOCKS port 12346 in mode all, with no application list and no interface
    // name.
    var tun=WindowsOwner.Map(WindowsTun.Config(12346,"all",null,null));var dependency=WindowsOwner.Map(WindowsOwner.List(tun["outbounds"])[0]);
    // The TUN config's first outbound must be loopback 12346, the SOCKS listener of the dual
    // config above.
    Check(WindowsOwner.Text(dependency,"server","")=="127.0.0.1"&&WindowsOwner.Number(dependency,"server_port")==12346,"TUN bridge cannot contact subscription server directly");
    Check(WindowsOwner.Flag(WindowsOwner.Map(tun["log"]),"disabled"),"TUN logs disabled");
    // Two spellings of one path collapse to a single entry.
    Check(WindowsApplications.Validate(new object[]{@"C:\Apps\browser.exe",@"c:\apps\BROWSER.exe"}).Length==1,"application paths deduplicated case-insensitively");
    Reject(()=>WindowsApplications.Validate(new object[]{"browser.exe"}),"reject relative application path");
    Reject(()=>WindowsApplications.Validate(new object[]{@"C:\Apps\file.txt"}),"reject non-executable application path");
    var allowed=WindowsOwner.Map(WindowsTun.Config(10808,"allow",new[]{@"C:\Apps\browser.exe"},"Ethernet"));
    Check(WindowsOwner.Text(WindowsOwner.Map(allowed["route"]),"final","")=="direct","allow-only applications leave other traffic direct");
    var excluded=WindowsOwner.Map(WindowsTun.Config(10808,"exclude",new[]{@"C:\Apps\browser.exe"},"Ethernet"));
    Check(WindowsOwner.Text(WindowsOwner.Map(excluded["route"]),"final","")=="core","excluded applications leave other traffic through core");
    // With the flag false, the DNS server list must not include fakedns.
    var bypassConfig=DesktopPolicy.Config(Outbounds(),"general",10808,DesktopPolicy.Remember(policy,now),now,10808,false,"direct",null);
    Check(!WindowsOwner.List(WindowsOwner.Map(bypassConfig["dns"])["servers"]).Contains("fakedns"),"application bypass does not receive unroutable fake IPs");
    // Inputs 0 and 100 test the lower clamp of 2 and the upper clamp of 30 seconds.
    Check(WindowsOwner.RetryDelay(0)==2&&WindowsOwner.RetryDelay(100)==30,"retry delay bounded between two and thirty seconds");
    // Attempt counts 0 through 2 may reconnect; 3 stops.
    Check(WindowsOwner.CanReconnect(0)&&WindowsOwner.CanReconnect(2)&&!WindowsOwner.CanReconnect(3),"automatic reconnect stops after three attempts");
    Check(WindowsOwner.RetryableConnectionFailure(true,new TimeoutException()),"profile timeout can retry");
    // A retry needs both the first argument true and a TimeoutException.
    Check(!WindowsOwner.RetryableConnectionFailure(false,new TimeoutException())&&!WindowsOwner.RetryableConnectionFailure(true,new InvalidOperationException()),"local and policy failures cannot retry");
    ReleaseFallbackTest();
    // One outbound and no routing or dns sections, so the probe has no direct path.
    var probe=DesktopPolicy.ProbeConfig(Outbounds(),12346);Check(WindowsOwner.List(probe["outbounds"]).Length==1&&!probe.ContainsKey("routing")&&!probe.ContainsKey("dns"),"probe has no direct fallback or routing bypass");
    Check(WindowsOwner.Text(WindowsOwner.Map(WindowsOwner.List(probe["inbounds"])[0]),"listen","")=="127.0.0.1","probe is loopback only");
    Reject(()=>DesktopPolicy.ProbeConfig(insecure,12346),"probe rejects insecure TLS");Reject(()=>DesktopPolicy.ProbeConfig(Outbounds(),0),"probe rejects invalid port");
    // A listening socket lets the connect succeed, so a non-negative time is required.
    var listener=new TcpListener(IPAddress.Loopback,0); listener.Start();
    try{
      Check(WindowsOwner.TcpTime("127.0.0.1",((System.Net.IPEndPoint)listener.LocalEndpoint).Port,CancellationToken.None,-1)>=0,"actual TCP measurement");
    } finally{listener.Stop();}
    var cancelled=new CancellationTokenSource(); cancelled.Cancel();
    bool rejectedMeasurement=false;
    // With an already cancelled token, an OperationCanceledException must be thrown instead of a
    // time being returned.
    try{WindowsOwner.TcpTime("127.0.0.1",1,cancelled.Token,-1);}catch(OperationCanceledException){rejectedMeasurement=true;}
    Check(rejectedMeasurement,"cancelled TCP cannot report success");
    cancelled.Dispose();
    // Runs both the success and the redirect-rejection cases of the delay probe.
    DelayProbeTest(204);DelayProbeTest(302);
    var cancelledDelay=new CancellationTokenSource();cancelledDelay.Cancel();bool rejectedDelay=false;
    // A cancelled token must throw rather than return an earlier sample.
    try{WindowsOwner.MeasureDelay("http://zalvinex-probe.invalid/generate_204",1,cancelledDelay.Token,null);}catch(OperationCanceledException){rejectedDelay=true;}
    Check(rejectedDelay,"cancelled measurement does not return stale sample");
    cancelledDelay.Dispose();
    // Real DPAPI with CurrentUser scope and no extra entropy.
    var secret=Encoding.UTF8.GetBytes("synthetic-session-test");
    var protectedBytes=ProtectedData.Protect(secret,null,DataProtectionScope.CurrentUser);
    Check(!protectedBytes.SequenceEqual(secret)&&ProtectedData.Unprotect(protectedBytes,null,DataProtectionScope.CurrentUser).SequenceEqual(secret),"real DPAPI roundtrip");
    // Flipping the low bit of the last byte must make Unprotect throw CryptographicException.
    protectedBytes[protectedBytes.Length-1]^=1; bool rejected=false;
    try{ProtectedData.Unprotect(protectedBytes,null,DataProtectionScope.CurrentUser);}catch(CryptographicException){rejected=true;}
    Check(rejected,"DPAPI tamper rejection");
    // Reads the live settings; only the presence of the flags and pac keys is checked.
    var proxySettings=SystemProxy.Read();Check(proxySettings.ContainsKey("flags")&&proxySettings.ContainsKey("pac"),"read actual WinINET proxy without mutation");
    ProxyRestoreTest();
    // The duplicate "de" must be dropped, leaving two favorites.
    var preferences=WindowsOwner.ValidateServerPreferences(O("subscriptionId","fixture-sub","favorites",new object[]{"de","de","ir-de"},"sort","latency"));
    Check(WindowsOwner.List(preferences["favorites"]).Length==2,"favorite server ids are deduplicated");
    Reject(()=>WindowsOwner.ValidateServerPreferences(O("subscriptionId","fixture-sub","favorites",new object[]{"de"},"sort","invalid")),"reject unsupported favorite sort");
    // A newline inside an id is a control character and must be refused.
    Reject(()=>WindowsOwner.ValidateServerPreferences(O("subscriptionId","fixture-sub","favorites",new object[]{"bad\nentry"},"sort","catalog")),"reject control characters in favorite ids");
    TunEngineTest();
    // The startup suite returns its own pass count, added to the total.
    Passed+=WindowsStartupTests.Run();
    // Reached only when every check passed, since any failure throws out of Run.
    Console.WriteLine("RESULT "+Passed+" passed");return 0;
  }
}
