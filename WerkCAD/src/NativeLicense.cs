/*
 * Decides whether this machine and Windows user may use the program, and in which mode. A licence
 * can be a signed file, an online lease fetched with a signed activation file, or the trial that
 * applies when neither is present. Status is the single evaluator: it reads a DPAPI-protected
 * clock, online state and licence file from a per-user folder, checks them through Verify or
 * VerifyActivation, and turns any failure into a restricted state with a message. Every licence
 * check draws its time from CheckedUtc, which only moves forward and persists itself. One lock
 * guards files and clock, and one semaphore allows a single network import or refresh at a time.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WerkCAD {
 internal sealed class NativeLicense {
    /// <summary>
    /// Default key for subscription, hobby and online leases and for activation files. The
    /// constructor can replace it, but purchase and owner licences always use their own keys.
    /// </summary>
    internal const string PublicKey="<RSAKeyValue><Modulus>qjx6A/wugJWT39Nznm6SUNWY7DWjvtT5k4hQid2ZWqREXqxp9I1lrd6rJLsGBquhBpVSJcgx0zwXSHLEy8bl3q9j6kpuwrTp2w6ETAsZu2mKbfAr6us5Ba6N9kFt9XopaCWXtS6bg1C/nMrrqqb094e9Br/AVcdLU7xoW7Rnx/O3iY/XaWBZ1z2vJBPH6j9ms9ZbMjhZxgWSvQ6IpDy3z+B0vM8e8b9YhSgTGUJsq9+IUapRh/XJHxV6qS2/LeB5tIPwMoBpP0Eqtb0S7cqhOOZ5zY9Ravo7+l7j2U9ovW2dfEiLKDJfrQdZQGYOrzbOM56JbxLIhz2dQNtKkILskK4YQE7LLlaxWtsPcYfeUwUk9hG3PNVx/GVHeyn4vwRbislCR/dASwho3/DAKBno1H5QD9MSxhA5kIGGLruLx1FVkuocWKKvEoKss8VE2ZSfayqbxczxbfETBO4MwS7LAchoqYDLoCGOwciy7J6I6Dqv6Cn7h+Ku/hNXGFBS7UEN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Verify compares the envelope's unsigned "issuer" field with this value and OwnerIssuer to
    /// choose the key. A mislabelled file still has to pass the signature check for the chosen key.
    /// </summary>
    internal const string PurchaseIssuer="BRIRIBEX-PURCHASE-1";
    internal const string PurchasePublicKey="<RSAKeyValue><Modulus>3y0fwPWwxGpC6a0bkmyO0XZNyHJIqY6VG4ucn2w/ZT4NbWoz8mlS4SlVHdT6lFp4gWRo7yA1CGBfH0e+ahuNUENUpnOhP2waq9eAp0VtU669HQwAa3C5Cki5e8f1Z3OyDnJxnHC6ZlxptvStH63UUmaeZr4YyNpYj/9dY2rxClBVopK3j2PAatqjk7A9y1OO0F7q0369ZLU29v6kyQVgoELMziZPtybyL8xSJ164uY+OV86Z4m2YJxA1hGJreXp0V+iEXNgf21iCZ8X2WXyK7/SbLuGQHypbheAeHLAORFTpw+3+vxq1WoqPMX2iTzLxbiVKXSdFXrv5iwIVzBDfkW6xo1zON2iAEbfehzykrsHuRSLsWTggzSq6GD4+SJMVSzds+bTQ8U/Y3SMyRLBnRPzGs7QYcLwUJulBLeB4rgug2rM+MR9yMr9hkthb/JynCym7wuCJP2XMEGcwIUTRSgGchapU4jOyJzkF6WDRQBaTuKKZvRicShW+MTGjZREV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Build instant compared with a purchase's updatesUntilUtc. A purchase is refused only when
    /// this build is newer than its update window.
    /// </summary>
    internal const string BuildReleaseUtc="2026-12-06T00:00:00.0000000Z";
    /// <summary>
    /// A stored private-use declaration counts only while its termsVersion equals this value, so
    /// changing it makes every hobby licence ask for a new declaration.
    /// </summary>
    internal const string PrivateTermsVersion="hobby-private-1";
    internal const string OwnerIssuer="BRIRIBEX-OWNER-1";
    internal const string OwnerPublicKey="<RSAKeyValue><Modulus>ySf2e9qTsy2Csnx7CAZIm4XoPpS7sYIvcpdMmY0QYA2dV/ZUtT1zs4uXuwxw5muwMIPEdrI1TJCukUoNwyB+HKXquYe4PcaCP693WGc+KjsQgZyAkMUWpqPArjI0eL6BgEqBmh6fZ6M+lD+DvgHGG5aSBkBpkpQUgKs3sBcQIFK6F2vti0LrXepn/0R7FLw9ORRlQn9KCTKOB6yAlVwPQZVvycHIadoR9SekF58pN69BqqV9gfBDTNk4h1dFeFGfB4/18/BPLrl2ok6RTWsu/oYBMhvsFmigTCAqxoKnN5xbydVXhgQPKrM4T3WTjOKiPb0OYRnVRqQRLW1S3o9ZKqgIy9qG96+b8VvKIcp2VuBgwdFlbipo28o3thiTEq6+U0NXJZ36dHUvfmAK0kKlts5cKtJmoSkKRw6u2UC5C1uU1Z1eU3lR31h5tlXVTcl5Lx7+Gusceg2GMnOBVRWewHKGUDstzHpXmIWtOoudWEvExKYk+EwdfwkrdiQshV4B</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private const string RegistryPath=@"Software\BRIRIBEX\Licensing";
    private readonly string folder,device,verificationKey;
    private readonly bool testing;
    /// <summary>
    /// stateGate serializes every clock, file and state access. refreshGate is a semaphore and not
    /// a lock because it is held across awaited HTTP calls.
    /// </summary>
    private readonly object stateGate=new object();
    private readonly SemaphoreSlim refreshGate=new SemaphoreSlim(1,1);
    static readonly HttpClient client;
    static NativeLicense(){
      // With redirects off, a 3xx reply is not a success status, so FetchLeaseAsync reports it as
      // a temporary outage. The 15-second timeout surfaces as TaskCanceledException, which
      // RefreshAsync swallows.
      HttpClient http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}); http.Timeout=TimeSpan.FromSeconds(15);
      client=http;
    }
    /// <summary>
    /// Latest known UTC time when the instance was built. Adding the stopwatch to it gives a lower
    /// bound for "now" that does not follow a wall clock set back during the session.
    /// </summary>
    private DateTime baseline;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first RefreshAsync contacts the service at once.
    /// </summary>
    private DateTime nextOnlineAttempt;
    private LicenseClock clock;
    /// <summary>
    /// Set only when the constructor cannot load or check the clock. CheckedUtc then throws this
    /// message on every call, so every check fails and Status reports it.
    /// </summary>
    private string fault;
    private readonly Stopwatch elapsed=Stopwatch.StartNew();

    /// <summary>
    /// Marks the service refusing the order (401, 402, 403, 409), which RefreshAsync separates from
    /// temporary network failures.
    /// </summary>
    private sealed class LicenseRevokedException:Exception{public LicenseRevokedException(){}}

    /// <summary>
    /// A test root changes the storage folder and also turns off the registry mirror of the clock.
    /// </summary>
    internal NativeLicense(string isolatedTestRoot=null, string key=PublicKey){
      folder=isolatedTestRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BRIRIBEX","Licensing");
      testing=isolatedTestRoot!=null; verificationKey=key; string machine=Environment.MachineName;
      // Falls back to the machine name when the MachineGuid key or value is missing.
      using(RegistryKey machineKey=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")){if(machineKey!=null)machine=Convert.ToString(machineKey.GetValue("MachineGuid",machine));}
      // Device id is the lowercase hex SHA-256 of "machine|user SID", 64 characters. Device-bound
      // licences therefore match only this machine and this Windows account. Mono has no user SID
      // (WindowsIdentity.User is not implemented there), so the user name stands in for it.
      string user;try{user=WindowsIdentity.GetCurrent().User.Value;}catch(NotImplementedException){user=Environment.UserName;}
      using(SHA256 sha=SHA256.Create())device=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machine+"|"+user))).Replace("-","").ToLowerInvariant();
      try{
        Directory.CreateDirectory(folder); string file=Path.Combine(folder,"clock.dpapi");
        if(File.Exists(file))clock=Unprotect<LicenseClock>(File.ReadAllBytes(file));
        LicenseClock registryClock=null;
        // Second copy of the clock in the registry. Deleting the folder alone therefore does not
        // restart the trial.
        if(!testing)using(RegistryKey key2=Registry.CurrentUser.OpenSubKey(RegistryPath)){byte[] data=key2==null?null:key2.GetValue("Clock") as byte[];if(data!=null)registryClock=Unprotect<LicenseClock>(data);}
        // With neither copy present, the trial starts now.
        if(clock==null)clock=registryClock??new LicenseClock{trialStartUtc=DateTime.UtcNow.ToString("o"),lastUtc=DateTime.UtcNow.ToString("o")};
        // Merging keeps the earliest trial start and the latest last-seen time. For example, a
        // file starting on day 10 and a registry copy starting on day 3 give a trial start of day
        // 3.
        if(registryClock!=null){clock.trialStartUtc=Earlier(clock.trialStartUtc,registryClock.trialStartUtc);clock.lastUtc=Later(clock.lastUtc,registryClock.lastUtc);}
        // A last-seen time before the trial start means the clock is corrupt. The catch below
        // turns that into the permanent fault.
        if(Parse(clock.lastUtc)<Parse(clock.trialStartUtc))throw new InvalidDataException("Ungueltiger Lizenzzeitstand.");
        // A saved time later than the wall clock wins. Saving writes both copies, so they agree
        // from here on.
        baseline=Parse(clock.lastUtc)>DateTime.UtcNow?Parse(clock.lastUtc):DateTime.UtcNow; SaveClock(baseline);
      }catch(Exception){fault="Der geschuetzte Lizenzzeitstand ist nicht lesbar. Bitte den Support kontaktieren.";baseline=DateTime.UtcNow;}
    }

    private static string Earlier(string a,string b){return Parse(a)<Parse(b)?a:b;}
    private static string Later(string a,string b){return Parse(a)>Parse(b)?a:b;}
    /// <summary>
    /// Accepts only the round-trip "o" format and converts any offset to UTC. Anything else throws
    /// InvalidDataException, which callers show as the reason.
    /// </summary>
    internal static DateTime Parse(string text){
      DateTimeOffset value;
      if(!DateTimeOffset.TryParseExact(text,"o",CultureInfo.InvariantCulture,DateTimeStyles.None,out value))throw new InvalidDataException("Ungueltiges UTC-Datum.");
      return value.UtcDateTime;
    }
    /// <summary>
    /// The envelope carries base64 payload and signature fields. The RSA SHA-256 signature is
    /// checked over the decoded payload bytes, and the claims are deserialized from those same
    /// signed bytes only.
    /// </summary>
    private static LicenseClaims ReadSigned(string text,string key){
      if(text==null||text.Length>65536)throw new InvalidDataException("Ungueltige Lizenzdatei.");
      LicenseEnvelope e=Program.Json.Deserialize<LicenseEnvelope>(text);
      if(e==null||e.payload==null||e.signature==null)throw new InvalidDataException("Lizenzsignatur fehlt.");
      byte[] data=Convert.FromBase64String(e.payload),signature=Convert.FromBase64String(e.signature);
      using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(key);if(!rsa.VerifyData(data,CryptoConfig.MapNameToOID("SHA256"),signature))throw new InvalidDataException("Lizenzsignatur ungueltig.");}
      return Program.Json.Deserialize<LicenseClaims>(Encoding.UTF8.GetString(data));
    }
    /// <summary>
    /// Three branches: purchase, owner, or the default key for subscription, hobby and online
    /// leases. utc comes from CheckedUtc. Tests can pass other keys and a release instant.
    /// </summary>
    internal static LicenseClaims Verify(string text,string deviceId,DateTime utc,string key,string ownerKey=OwnerPublicKey,string purchaseKey=PurchasePublicKey,DateTime? releaseUtc=null){
      if(text==null||text.Length>65536)throw new InvalidDataException("Ungueltige Lizenzdatei.");
      Dictionary<string,object> envelope=Program.Json.Deserialize<Dictionary<string,object>>(text); object issuer;
      if(envelope!=null&&envelope.TryGetValue("issuer",out issuer)&&Convert.ToString(issuer)==PurchaseIssuer){
        LicenseClaims purchase=ReadSigned(text,purchaseKey); Guid launch,activation;
        // A purchase is bound to one device and must name a seat within 1..seatCount, with
        // seatCount between 1 and 10000.
        if(purchase==null||purchase.product!="BRIRIBEX"||purchase.kind!="purchase"||purchase.edition!="pro"||purchase.usage!="commercial"||purchase.plan!="perpetual"||purchase.deviceId!=deviceId||string.IsNullOrWhiteSpace(purchase.licensee)||purchase.licensee.Length>160||!Guid.TryParse(purchase.licenseId,out launch)||!Guid.TryParse(purchase.activationId,out activation)||purchase.seatCount<1||purchase.seatCount>10000||purchase.seatNumber<1||purchase.seatNumber>purchase.seatCount)throw new InvalidDataException("Kauf-Lizenz passt nicht zu diesem Arbeitsplatz oder Lizenzumfang.");
        DateTime notBefore=Parse(purchase.notBeforeUtc),issued=Parse(purchase.issuedUtc),purchased=Parse(purchase.purchasedUtc),updates=Parse(purchase.updatesUntilUtc),expires=Parse(purchase.expiresUtc);
        // An expiry in year 9999 marks the purchase as perpetual. An issue time up to 5 minutes
        // ahead is tolerated for clock skew. No upper time limit applies here, so a purchase stays
        // valid after its update window ends.
        if(expires.Year!=9999||utc<notBefore||issued>utc.AddMinutes(5)||purchased>issued||updates<notBefore)throw new InvalidDataException("Zeitraum der Kauf-Lizenz ist ungueltig.");
        DateTime release=releaseUtc??Parse(BuildReleaseUtc);
        // Only this build's release instant is compared with the update window, not the current
        // time.
        if(release>updates)throw new InvalidDataException("Diese Programmversion liegt nach deinem Updatezeitraum. Deine zuvor freigeschaltete Version bleibt dauerhaft nutzbar. Bitte die bisherige Version verwenden oder die Updateberechtigung verlaengern.");
        return purchase;
      }
      if(envelope!=null&&envelope.TryGetValue("issuer",out issuer)&&Convert.ToString(issuer)==OwnerIssuer){
        LicenseClaims owner=ReadSigned(text,ownerKey);
        // The owner licence accepts any device ("*") but only one fixed licensee name.
        if(owner==null||owner.product!="BRIRIBEX"||owner.kind!="owner"||owner.edition!="owner"||owner.usage!="commercial"||owner.plan!="perpetual"||owner.deviceId!="*"||owner.licensee!="Erika Beispiel"||string.IsNullOrWhiteSpace(owner.licenseId))throw new InvalidDataException("Inhaberlizenz ungueltig.");
        DateTime notBefore=Parse(owner.notBeforeUtc),expires=Parse(owner.expiresUtc),issued=Parse(owner.issuedUtc);
        // Keine langjaehrige Verfallskante: Die signierte Inhaberlizenz bleibt dauerhaft gueltig.
        if(expires.Year!=9999||expires<=notBefore||issued>utc.AddMinutes(5)||utc<notBefore||utc>=expires) throw new InvalidDataException("Inhaberlizenz noch nicht gueltig oder ungueltig.");
        return owner;
      }
      LicenseClaims c=ReadSigned(text,key);
      if(c==null||c.deviceId!=deviceId||string.IsNullOrWhiteSpace(c.licenseId)||(c.plan!="month"&&c.plan!="year"&&c.plan!="perpetual"))throw new InvalidDataException("Lizenz passt nicht zu Produkt oder Installation.");
      // A licence with neither edition nor usage is treated as pro and commercial. If only one of
      // them is set, it is not filled in and must match an offer as it stands.
      bool compatibleEdition=string.IsNullOrEmpty(c.edition)&&string.IsNullOrEmpty(c.usage); if(compatibleEdition){c.edition="pro";c.usage="commercial";}
      bool proOffer=c.product=="BRIRIBEX"&&c.edition=="pro"&&c.usage=="commercial",hobbyOffer=c.product=="BRIRIBEX-Hobby"&&c.edition=="hobby"&&c.usage=="private"&&!string.IsNullOrWhiteSpace(c.licensee);
      if(!proOffer&&!hobbyOffer)throw new InvalidDataException("Lizenzumfang ungueltig.");
      // Only hobby licences may be perpetual. An online lease shows this through paidUntilUtc, a
      // file licence through expiresUtc, and either must fall in year 9999.
      if(c.plan=="perpetual"){if(!hobbyOffer||Parse(c.kind=="online"?c.paidUntilUtc:c.expiresUtc).Year!=9999)throw new InvalidDataException("Dauerlizenzumfang ungueltig.");}
      DateTime nb=Parse(c.notBeforeUtc),ex=Parse(c.expiresUtc),iss=Parse(c.issuedUtc);
      if(ex<=nb||iss>utc.AddMinutes(5)||utc<nb||utc>=ex)throw new InvalidDataException("Lizenz noch nicht gueltig oder abgelaufen.");
      // A non-empty kind must be "online". The lease must end by paidUntilUtc and within 24 hours
      // of issue, and it may be issued at most 5 minutes before notBefore. For example, issued at
      // 10:00, it must expire by 10:00 the next day.
      if(!string.IsNullOrEmpty(c.kind)&&(c.kind!="online"||ex>Parse(c.paidUntilUtc)||ex>iss.AddHours(24)||iss<nb.AddMinutes(-5)))throw new InvalidDataException("Online-Nutzungsnachweis ungueltig.");
      return c;
    }
    internal static LicenseClaims VerifyActivation(string text,string deviceId,DateTime utc,string key){
      LicenseClaims a=ReadSigned(text,key);Guid id;Uri service;
      // The origin must be bare https with path "/" and no user, query or fragment, because
      // FetchLeaseAsync appends the API path. The secret, 64 lowercase hex characters, becomes the
      // bearer token. No expiry is checked here.
      if(a==null||a.product!="BRIRIBEX"||a.kind!="activation"||a.deviceId!=deviceId||!Guid.TryParseExact(a.orderId,"D",out id)||!Regex.IsMatch(a.secret??"","^[0-9a-f]{64}$")||!Uri.TryCreate(a.serviceOrigin,UriKind.Absolute,out service)||service.Scheme!="https"||!string.IsNullOrEmpty(service.UserInfo)||service.AbsolutePath!="/"||!string.IsNullOrEmpty(service.Query)||!string.IsNullOrEmpty(service.Fragment)||Parse(a.issuedUtc)>utc.AddMinutes(5))throw new InvalidDataException("Online-Aktivierung passt nicht zur Installation.");
      return a;
    }
    /// <summary>
    /// DPAPI with CurrentUser scope: only the same Windows user can decrypt. Any failure throws.
    /// </summary>
    private static T Unprotect<T>(byte[] data){return Program.Json.Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(data,null,DataProtectionScope.CurrentUser)));}
    private void WriteProtected(string name,object value){byte[] data=ProtectedData.Protect(Encoding.UTF8.GetBytes(Program.Json.Serialize(value)),null,DataProtectionScope.CurrentUser);Program.WriteFileAtomic(Path.Combine(folder,name),data);}
    /// <summary>
    /// The registry gets exactly the encrypted bytes just written to the file, so both copies
    /// decrypt to the same clock.
    /// </summary>
    private void SaveClock(DateTime utc){clock.lastUtc=utc.ToString("o");WriteProtected("clock.dpapi",clock);if(!testing){using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RegistryPath))key.SetValue("Clock",File.ReadAllBytes(Path.Combine(folder,"clock.dpapi")),RegistryValueKind.Binary);}}

    /// <summary>
    /// Persists on every call. Example: lastUtc 12:00, baseline 12:00, stopwatch 10 minutes, wall
    /// clock 12:05: the wall clock passes the 2-minute check, the candidate 12:10 wins, and 12:10
    /// is saved. If the wall clock is later set to 12:05, it falls before 12:08 and the call
    /// throws.
    /// </summary>
    private DateTime CheckedUtc(){
      if(fault!=null)throw new InvalidDataException(fault);
      DateTime now=DateTime.UtcNow;
      if(now<Parse(clock.lastUtc).AddMinutes(-2))throw new InvalidDataException("Systemuhr wurde zurueckgestellt. Bitte Datum pruefen oder Support kontaktieren.");
      DateTime candidate=baseline.Add(elapsed.Elapsed);if(now<candidate)now=candidate;SaveClock(now);return now;
    }
    /// <summary>
    /// Returns null when no online activation is stored, which makes Status fall through to the
    /// file licence.
    /// </summary>
    private OnlineLicenseState ReadOnline(){string file=Path.Combine(folder,"online.dpapi");return File.Exists(file)?Unprotect<OnlineLicenseState>(File.ReadAllBytes(file)):null;}
    /// <summary>
    /// Online state wins over active.zellicense. Its activation is checked before the block flag
    /// and the lease. Without either, the trial runs 14 days from trialStartUtc and then drops to
    /// viewer mode. Any exception leaves pro and commercial false with the message as the reason.
    /// deviceId is always filled. For the reason text, the purchase message replaces the edition
    /// text, and a pending declaration replaces both.
    /// </summary>
    internal LicenseState Status(){lock(stateGate){LicenseState state=new LicenseState{deviceId=device};try{DateTime now=CheckedUtc();var online=ReadOnline();string file=Path.Combine(folder,"active.zellicense");LicenseClaims claims=null;if(online!=null){state.online=true;VerifyActivation(online.activation,device,now,verificationKey);if(online.blocked)throw new InvalidDataException("Online-Berechtigung beendet. Zahlung oder Lizenz im Kundenportal pruefen.");claims=Verify(online.lease,device,now,verificationKey);if(claims.kind!="online")throw new InvalidDataException("Online-Nutzungsnachweis fehlt.");}else if(File.Exists(file))claims=Verify(File.ReadAllText(file,Encoding.UTF8),device,now,verificationKey);if(claims!=null){state.licenseId=claims.licenseId;state.licensee=claims.licensee;state.edition=claims.edition;state.usage=claims.usage;state.expiresUtc=claims.expiresUtc;state.paidUntilUtc=claims.paidUntilUtc??claims.expiresUtc;state.mode=claims.edition;state.perpetual=claims.kind=="purchase";state.updatesUntilUtc=claims.updatesUntilUtc;state.updatesActive=!string.IsNullOrEmpty(claims.updatesUntilUtc)&&now<=Parse(claims.updatesUntilUtc);state.seatCount=claims.seatCount;state.seatNumber=claims.seatNumber;state.needsPrivateDeclaration=claims.edition=="hobby"&&!PrivateAccepted(claims.licenseId);state.pro=!state.needsPrivateDeclaration;state.commercial=state.pro&&(claims.edition=="pro"||claims.edition=="owner");state.reason=claims.edition=="owner"?"Persoenliche Inhaberlizenz fuer Erika Beispiel. Dauerhafter Vollzugriff.":claims.edition=="hobby"?"Hobby-Lizenz fuer private, nicht gewerbliche Nutzung.":"Pro Business fuer private und gewerbliche Nutzung.";if(state.perpetual)state.reason="Kauf-Lizenz: diese freigeschaltete Version ist dauerhaft privat und gewerblich nutzbar. Updates bis "+Parse(claims.updatesUntilUtc).ToString("dd.MM.yyyy",CultureInfo.InvariantCulture)+".";if(state.needsPrivateDeclaration)state.reason="Bitte die ausschliesslich private Nutzung fuer diese Hobby-Lizenz bestaetigen.";}else{DateTime end=Parse(clock.trialStartUtc).AddDays(14);state.expiresUtc=end.ToString("o");state.pro=now<end;state.mode=state.pro?"trial":"viewer";state.edition=state.pro?"trial":"free";state.usage=state.pro?"evaluation":"viewer";state.reason=state.pro?"14-Tage-Test der Windows-Version.":"Testzeit abgelaufen. Viewer, Messen und ZCAD-Sicherung bleiben verfuegbar.";}}catch(Exception failure){state.pro=false;state.commercial=false;state.reason=failure.Message;}return state;}}
    /// <summary>
    /// Any missing, unreadable or mismatched declaration counts as not accepted. An acceptance time
    /// more than 5 minutes in the future is also rejected.
    /// </summary>
    private bool PrivateAccepted(string licenseId){string file=Path.Combine(folder,"private-use.dpapi");if(!File.Exists(file))return false;try{var acceptance=Unprotect<PrivateUseAcceptance>(File.ReadAllBytes(file));return acceptance.licenseId==licenseId&&acceptance.termsVersion==PrivateTermsVersion&&Parse(acceptance.acceptedUtc)<=DateTime.UtcNow.AddMinutes(5);}catch{return false;}}
    /// <summary>
    /// Status reports edition "hobby" even while the declaration is pending, so it can gate this.
    /// The lock is re-entrant, so the nested Status calls work. The second Status returns the state
    /// after the declaration.
    /// </summary>
    internal LicenseState AcceptPrivateUse(bool accepted){lock(stateGate){LicenseState state=Status();if(!accepted||state.edition!="hobby"||string.IsNullOrEmpty(state.licenseId))throw new InvalidOperationException("Private Nutzung muss ausdruecklich bestaetigt werden.");WriteProtected("private-use.dpapi",new PrivateUseAcceptance{licenseId=state.licenseId,termsVersion=PrivateTermsVersion,acceptedUtc=CheckedUtc().ToString("o")});return Status();}}
    /// <summary>
    /// Returns an anonymous object when cancelled and a LicenseState otherwise. Exceptions from
    /// ImportFile reach the caller.
    /// </summary>
    internal object Import(IWin32Window owner){using(OpenFileDialog ofd=new OpenFileDialog{Title="BRIRIBEX-Lizenz aktivieren",Filter="Signierte BRIRIBEX-Lizenz|*.zellicense"}){if(ofd.ShowDialog(owner)!=DialogResult.OK)return new{ok=false,cancelled=true};return ImportFile(ofd.FileName);}}
    /// <summary>
    /// The size is checked before reading and the signature before storing. Deleting online.dpapi
    /// is needed because Status would otherwise keep preferring the online lease.
    /// </summary>
    internal LicenseState ImportFile(string filename){FileInfo file=new FileInfo(filename);if(file.Length>65536)throw new InvalidDataException("Lizenzdatei zu gross.");string text=File.ReadAllText(filename,Encoding.UTF8);lock(stateGate){Verify(text,device,CheckedUtc(),verificationKey);Program.WriteFileAtomic(Path.Combine(folder,"active.zellicense"),Encoding.UTF8.GetBytes(text));string onlineFile=Path.Combine(folder,"online.dpapi");if(File.Exists(onlineFile))File.Delete(onlineFile);return Status();}}
    /// <summary>
    /// The file is read and checked before any network call. stateGate is released before awaiting
    /// because a lock cannot span an await, while refreshGate keeps RefreshAsync out until the
    /// lease is stored.
    /// </summary>
    internal async Task<object> ImportOnlineAsync(IWin32Window owner){string text;using(OpenFileDialog ofd=new OpenFileDialog{Title="BRIRIBEX-Online-Aktivierung",Filter="Signierte Online-Aktivierung|*.zelactivation"}){if(ofd.ShowDialog(owner)!=DialogResult.OK)return new{ok=false,cancelled=true};FileInfo fileInfo=new FileInfo(ofd.FileName);if(fileInfo.Length>65536)throw new InvalidDataException("Aktivierungsdatei zu gross.");text=File.ReadAllText(ofd.FileName,Encoding.UTF8);}await refreshGate.WaitAsync();try{LicenseClaims activation;lock(stateGate){activation=VerifyActivation(text,device,CheckedUtc(),verificationKey);}
    // A lease is stored only after it verifies as kind "online", and the next automatic refresh
    // waits 6 hours.
    string lease=await FetchLeaseAsync(activation);lock(stateGate){LicenseClaims check=Verify(lease,device,CheckedUtc(),verificationKey);if(check.kind!="online")throw new InvalidDataException("Online-Nutzungsnachweis fehlt.");WriteProtected("online.dpapi",new OnlineLicenseState{activation=text,lease=lease});nextOnlineAttempt=DateTime.UtcNow.AddHours(6);return Status();}}finally{refreshGate.Release();}}
    /// <summary>
    /// Posts the installation id to the order's licence endpoint with the bearer secret. orderId
    /// was checked as a GUID, so the path stays well formed. Refusal codes throw
    /// LicenseRevokedException, and other failures throw HttpRequestException. The buffered body is
    /// capped at 65536 bytes, matching ReadSigned's limit.
    /// </summary>
    private static async Task<string> FetchLeaseAsync(LicenseClaims activation){string url=activation.serviceOrigin.TrimEnd('/')+"/api/orders/"+activation.orderId+"/license";using(HttpRequestMessage request=new HttpRequestMessage(HttpMethod.Post,url)){request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",activation.secret);request.Content=new StringContent(Program.Json.Serialize(new{installationId=activation.deviceId}),Encoding.UTF8,"application/json");using(HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead)){if(response.StatusCode==HttpStatusCode.PaymentRequired||response.StatusCode==HttpStatusCode.Forbidden||response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Conflict)throw new LicenseRevokedException();if(!response.IsSuccessStatusCode)throw new HttpRequestException("Lizenzdienst voruebergehend nicht erreichbar.");await response.Content.LoadIntoBufferAsync(65536);return await response.Content.ReadAsStringAsync();}}}
    /// <summary>
    /// WaitAsync(0) does not wait: if an import or refresh is running, the current status is
    /// returned. The 5-minute gate is set before the request, so a failed attempt retries at most
    /// every 5 minutes. An invalid activation throws from here without being caught.
    /// </summary>
    internal async Task<LicenseState> RefreshAsync(){if(!await refreshGate.WaitAsync(0))return Status();try{OnlineLicenseState online;LicenseClaims activation;lock(stateGate){online=ReadOnline();if(online==null||DateTime.UtcNow<nextOnlineAttempt)return Status();activation=VerifyActivation(online.activation,device,CheckedUtc(),verificationKey);nextOnlineAttempt=DateTime.UtcNow.AddMinutes(5);}
        // A success clears the block and moves the next attempt 6 hours out. A refusal stores
        // blocked with no lease. Network errors and timeouts keep the old lease, which stays
        // usable until its own expiry.
        try{string lease=await FetchLeaseAsync(activation);lock(stateGate){if(Verify(lease,device,CheckedUtc(),verificationKey).kind!="online")throw new InvalidDataException("Online-Nutzungsnachweis fehlt.");online.lease=lease;online.blocked=false;WriteProtected("online.dpapi",online);nextOnlineAttempt=DateTime.UtcNow.AddHours(6);}}
        catch(LicenseRevokedException)
        {lock(stateGate){online.blocked=true;online.lease=null;WriteProtected("online.dpapi",online);}}
        catch(HttpRequestException){}catch(TaskCanceledException){}
        // Status runs after the semaphore logic, so the caller sees a block or a new lease at
        // once.
        return Status();}finally{refreshGate.Release();}}
  }
}
