/*
 * Signs a desktop user in through one configured HTTPS backend and keeps the session token on
 * disk, encrypted for the current Windows user. The constructor checks the backend address once,
 * and every request then goes through Call. Call sends an empty JSON body for POSTs, reads the
 * reply even on an HTTP error status, and maps it onto DiscordResponse. Login starts a flow, opens
 * the returned page, polls until a token arrives, checks it against /me and saves it; Restore
 * later reloads and rechecks that file. The token and User fields are shared state read by Verify,
 * Presets and Logout, and Logout resets them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DallaRio
{
    // ---------- Discord login (uses the Discord web backend) ----------
    public class DiscordResponse
    {
        /// <summary>
        /// One reply shape serves every endpoint: key and url are read from /desktop/start, status
        /// and token from /desktop/poll, user from /me, and presets from /premium/presets.
        /// </summary>
        public string id, key, url, token, error, status;
        public DiscordUser user;
        public PremiumPreset[] presets;
    }
    public class PremiumPreset
    {
        public string name;
        public string[] ids;
    }

    public class AuthConfiguration { public string backendUrl; }

    public sealed class DiscordAuth : IDisposable
    {
        /// <summary>
        /// The constructor only accepts a root path, so new Uri(backend,path) with paths such as
        /// "/me" resolves straight onto the backend host.
        /// </summary>
        readonly Uri backend;
        readonly string tokenPath;
        /// <summary>
        /// This is null when signed out or after a failed restore; Call sends it as the
        /// X-Client-Key header.
        /// </summary>
        string token;
        public DiscordUser User { get; private set; }
        public DiscordAuth(string root)
        {
            ConfigureNetworking();
            string config=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"auth-config.json");
            if(!File.Exists(config))throw new Exception("auth-config.json is missing next to the EXE.");
            AuthConfiguration settings=Json.Read<AuthConfiguration>(config);
            Uri configured;
            // This rejects anything but plain https, and any user info, query or fragment; a
            // backend given with a path such as /api also fails, because its AbsolutePath is not
            // "/".
            if(settings==null || !Uri.TryCreate(settings.backendUrl,UriKind.Absolute,out configured) ||
               configured.Scheme!=Uri.UriSchemeHttps || configured.UserInfo!=string.Empty ||
               configured.AbsolutePath!="/" || configured.Query!=string.Empty || configured.Fragment!=string.Empty)
                throw new Exception("The Discord sign-in server is not configured. Set its HTTPS address in auth-config.json.");
            backend=configured;
            tokenPath=Path.Combine(root,"discord-session.bin");
            // Creating the folder here means the later token writes in Login have a directory to
            // land in.
            Directory.CreateDirectory(root);
        }
        // Use the modern TLS stack explicitly instead of relying on older per-Windows defaults.
        public static void ConfigureNetworking()
        {
            // Setting these switches to false enables strong crypto and OS-chosen TLS versions;
            // SystemDefault then lets Windows pick the protocol for the whole process.
            AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto",false);
            AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions",false);
            ServicePointManager.SecurityProtocol=SecurityProtocolType.SystemDefault;
        }
        public static string ConnectionError(WebExceptionStatus status)
        {
            switch(status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return "Could not resolve the server address. Check your internet, DNS or proxy.";
                case WebExceptionStatus.TrustFailure:
                    return "Could not verify the HTTPS certificate. Check Windows date, time and certificate updates.";
                case WebExceptionStatus.SecureChannelFailure:
                    return "The secure HTTPS connection failed. Update Windows/.NET and check VPN or security-software HTTPS filters.";
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.RequestCanceled:
                    return "The connection timed out. Please try again.";
                case WebExceptionStatus.ConnectFailure:
                    return "Could not connect to the sign-in server. Check your internet, firewall or proxy.";
            }
            // Any status not listed above falls through to this generic message.
            return "The connection was interrupted. Please try again.";
        }
        // Short timeouts plus explicit cancellation: HttpWebRequest.Timeout does not
        // interrupt GetResponseStream/ReadToEnd, so the request is aborted after a
        // watchdog deadline.
        async Task<DiscordResponse> Call(string path,string method,string key,CancellationToken cancel)
        {
            // The linked source fires when the caller cancels or when the 40-second deadline
            // passes; either way the registered callback aborts the request, so pending awaits
            // fail instead of hanging.
            CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            HttpWebResponse response = null;
            StreamReader stream = null;
            try
            {
                var request=(HttpWebRequest)WebRequest.Create(new Uri(backend,path));
                registration = deadline.Token.Register(delegate { request.Abort(); });
                deadline.CancelAfter(40000);
                // Timeout bounds the connect and response wait, and ReadWriteTimeout bounds each
                // read or write; the 40-second watchdog caps the whole exchange.
                request.Method=method; request.Timeout=30000; request.ReadWriteTimeout=7000;
                request.UserAgent="DallaRio/0.6.1";
                request.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate;
                if(!string.IsNullOrEmpty(key)) request.Headers["X-Client-Key"]=key;
                if(method=="POST")
                {
                    request.ContentType="application/json";
                    // Every POST carries the same "{}" body, because the only per-call data, the
                    // key, travels in the header.
                    byte[] data=Encoding.UTF8.GetBytes("{}"); request.ContentLength=data.Length;
                    using(Stream body=await request.GetRequestStreamAsync()) await body.WriteAsync(data,0,data.Length,deadline.Token);
                }
                try{response=(HttpWebResponse)await request.GetResponseAsync();}
                catch(WebException ex){response=ex.Response as HttpWebResponse;if(response==null)throw;}
                stream=new StreamReader(response.GetResponseStream(),Encoding.UTF8);
                string value=await stream.ReadToEndAsync();
                return new JavaScriptSerializer().Deserialize<DiscordResponse>(value);
            }
            finally{registration.Dispose();deadline.Dispose();if(stream!=null)stream.Dispose();if(response!=null)response.Close();}
        }
        public async Task<bool> Restore(CancellationToken cancel)
        {
            // With no saved file, this returns false without any network call.
            if(!File.Exists(tokenPath))return false;
            try
            {
                // CurrentUser scope means only the same Windows account can decrypt; a file from
                // another account or a corrupted file throws and lands in the catch below.
                token=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(tokenPath),null,DataProtectionScope.CurrentUser));
                DiscordResponse verification=await Call("/me","GET",token,cancel);
                User=verification.user;ValidateUser();return true;
            }
            catch(OperationCanceledException){throw;}
            catch{token=null;User=null;return false;}
        }
        void ValidateUser()
        {
            // The id must be 17 to 20 digits; a null id becomes empty and fails the same check.
            if(User==null || !Regex.IsMatch(User.id??string.Empty,"^[0-9]{17,20}$"))throw new Exception("Invalid Discord identity.");
        }
        public async Task Login(CancellationToken cancel)
        {
            DiscordResponse start=await Call("/desktop/start","POST",null,cancel);
            Uri authorization;
            // Only open the backend's own OAuth start page.
            if(!Uri.TryCreate(start.url,UriKind.Absolute,out authorization) || authorization.GetLeftPart(UriPartial.Authority)!=backend.GetLeftPart(UriPartial.Authority) || authorization.AbsolutePath!="/oauth/start")
                throw new Exception("Unsafe sign-in destination rejected.");
            Native.Open(authorization.AbsoluteUri);
            // This is a wall-clock limit: with a 2.5-second delay before each poll, at most 120
            // polls fit in five minutes.
            DateTime deadline=DateTime.UtcNow.AddMinutes(5);
            while(DateTime.UtcNow<deadline)
            {
                await Task.Delay(2500,cancel);
                var result=await Call("/desktop/poll","POST",start.key,cancel);
                // Any status other than "pending" counts as finished, so it must carry a
                // well-formed token.
                if(result.status=="pending")continue;
                // The token must be exactly 43 characters from letters, digits, underscore and
                // hyphen; anything else ends the loop with an exception.
                if(!Regex.IsMatch(result.token??string.Empty,"^[A-Za-z0-9_-]{43}$"))throw new Exception("Invalid session.");
                token=result.token;
                // Verifying first means a token rejected by /me throws here and is never written
                // to disk.
                await Verify(cancel);
                byte[] protectedToken=ProtectedData.Protect(Encoding.UTF8.GetBytes(token),null,DataProtectionScope.CurrentUser);
                string stagedToken=tokenPath+".tmp";
                // Writing to .tmp first and then swapping keeps an interrupted write from leaving
                // a half-written session file; File.Replace needs an existing target, hence Move
                // on first sign-in.
                File.WriteAllBytes(stagedToken,protectedToken);
                if(File.Exists(tokenPath)) File.Replace(stagedToken,tokenPath,null);
                else File.Move(stagedToken,tokenPath);
                return;
            }
            throw new Exception("Sign-in expired. Please try again.");
        }
        public async Task Verify(CancellationToken cancel)
        {
            DiscordResponse verification=await Call("/me","GET",token,cancel);
            User=verification.user;ValidateUser();
        }
        public async Task<PremiumPreset[]> Presets()
        {
            DiscordResponse response=await Call("/premium/presets","GET",token,CancellationToken.None);
            // A reply without a presets field yields an empty array rather than null.
            return response.presets ?? new PremiumPreset[0];
        }
        public async Task Logout()
        {
            if(token!=null)
            {
                // Server logout is best effort: errors are swallowed so local sign-out always
                // proceeds.
                try{await Call("/desktop/logout","POST",token,CancellationToken.None);}
                catch{}
            }
            token=null;User=null;
            SessionFile.Clear(tokenPath);
        }
        /// <summary>
        /// Call disposes its own resources per request, so nothing is held here.
        /// </summary>
        public void Dispose(){}
    }
}
