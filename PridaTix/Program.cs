using System.Net;
using System.Text;
using System.Text.Json;
using System.Diagnostics;

namespace PridaTix;

internal static class Program
{
    /// <summary>
    /// One slot; Handle waits with a zero timeout, so a second concurrent sign request gets 409
    /// BUSY instead of queueing.
    /// </summary>
    internal static readonly SemaphoreSlim OperationGate = new(1, 1);
    private static readonly ChallengeReplayGuard ReplayGuard=new();
    private const int Port=17321;
    private static Mutex? SingleInstanceMutex;

    [STAThread]
    static void Main(string[] args)
    {
        // Exits with the code from InstallSupport.Run; the argument is true only for the remove
        // switch.
        if(args.Length==1&&args[0]=="--setup-local-http"){Environment.Exit(InstallSupport.Run(false));return;}
        if(args.Length==1&&args[0]=="--remove-local-http"){Environment.Exit(InstallSupport.Run(true));return;}
        ApplicationConfiguration.Initialize();
        bool background=args.Any(a=>string.Equals(a,"--background",StringComparison.OrdinalIgnoreCase));
        // A Local\ mutex spans one login session; when it already exists the new process quits,
        // quietly in background mode.
        SingleInstanceMutex=new Mutex(true,"Local\\PridaTix",out var created);
        if(!created) { if(!background)MessageBox.Show("Valvania E-İmza İstemcisi zaten çalışıyor. Sistem tepsisini kontrol edin.","Valvania E-İmza İstemcisi",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
        try { Application.Run(new MainForm(background,args.Contains("--portable"))); }
        finally { TokenService.Stop(); try{SingleInstanceMutex.ReleaseMutex();}catch{} SingleInstanceMutex.Dispose(); }
    }
    internal static async Task RunServerAsync(MainForm form,CancellationToken token)
    {
        if(form.IsPortable){await PortableHttp.RunAsync(Port,ctx=>Handle(ctx,form),form.SetServiceReady,token);return;}
        var listener=new HttpListener();
        try
        {
            // Bound only to the loopback address on the fixed port.
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            form.SetServiceReady();
            while(!token.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                // WaitAsync lets cancellation end a pending wait; the break leaves the loop and
                // the finally closes the listener.
                try { ctx=await listener.GetContextAsync().WaitAsync(token); }catch(OperationCanceledException){break;}
                // Each request runs without being awaited, so the loop goes back to accepting
                // straight away.
                _=Task.Run(()=>Handle(LocalHttpContext.FromListener(ctx),form),token);
            }
        }
        finally{listener?.Close();}
    }
    private static async Task Handle(LocalHttpContext ctx, MainForm form)
    {
        string? origin=ctx.Request.Headers["Origin"];
        if(!ChallengePolicy.AllowedOrigin(origin)||ctx.Request.Headers["Host"]!=$"127.0.0.1:{Port}")
        {
            await Json(ctx.Response,403,new{ok=false,code="ORIGIN_DENIED",error="Bu site için imzalama izni yok."});return;
        }
        AddCors(ctx.Response,origin);
        // Preflight succeeds only for POST /sign or GET /health with no requested headers other
        // than Content-Type; an empty header list passes because All is true on an empty array.
        if (ctx.Request.HttpMethod=="OPTIONS")
        {
            string? requestMethod=ctx.Request.Headers["Access-Control-Request-Method"];
            string[] requestedHeaders=(ctx.Request.Headers["Access-Control-Request-Headers"]??"")
                .Split(',').Select(h=>h.Trim()).Where(h=>h.Length>0).ToArray();
            bool allowed=ctx.Request.Url?.AbsolutePath=="/sign"&&requestMethod=="POST"
                ||ctx.Request.Url?.AbsolutePath=="/health"&&requestMethod=="GET";
            allowed&=requestedHeaders.All(h=>h.Equals("content-type",StringComparison.OrdinalIgnoreCase));
            if(!allowed){await Json(ctx.Response,403,new{ok=false,code="PREFLIGHT_DENIED",error="İstek izni yok."});return;}
            if(ctx.Request.Headers["Access-Control-Request-Private-Network"]=="true")
                ctx.Response.Headers["Access-Control-Allow-Private-Network"]="true";
            ctx.Response.StatusCode=204;await ctx.Response.CloseAsync();return;
        }
        // acquired controls releasing the gate; accepted is set once the replay guard has consumed
        // the challenge, so FinishPortableRequest runs only for accepted requests.
        bool acquired=false,accepted=false;
        try{
        if(ctx.Request.Url?.AbsolutePath=="/health"&&ctx.Request.HttpMethod=="GET"){await Json(ctx.Response,200,new{ok=true,name="Valvania E-İmza Client",version="6.27.1",worker=System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(AppContext.BaseDirectory,"ValvaniaPkcs11Worker.exe")).FileVersion});return;}
        if(ctx.Request.Url?.AbsolutePath!="/sign"||ctx.Request.HttpMethod!="POST"){await Json(ctx.Response,404,new{ok=false,error="Bulunamadı"});return;}
        acquired=await OperationGate.WaitAsync(0);
        if(!acquired){await Json(ctx.Response,409,new{ok=false,code="BUSY",error="Kart işlemi sürüyor. Tamamlanınca tekrar deneyin."});return;}
        // Parameters are dropped, e.g. "application/json; charset=utf-8" becomes
        // "application/json".
        string mimeType=(ctx.Request.ContentType??"").Split(';')[0].Trim();
        if(!mimeType.Equals("application/json",StringComparison.OrdinalIgnoreCase)){await Json(ctx.Response,415,new{ok=false,code="CONTENT_TYPE_INVALID",error="JSON isteği gerekli."});return;}
        // Length must be 1 to 4096 bytes; an unknown length reports -1 and is rejected here.
        if(ctx.Request.ContentLength64<=0||ctx.Request.ContentLength64>4096){await Json(ctx.Response,413,new{ok=false,code="REQUEST_TOO_LARGE",error="İstek boyutu geçersiz."});return;}
        byte[] body=new byte[(int)ctx.Request.ContentLength64];
        using var readTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The body must arrive in full within 10 seconds or the read throws into the outer catch.
        await ctx.Request.InputStream.ReadExactlyAsync(body,readTimeout.Token);
        // A throwing UTF-8 decoder rejects invalid byte sequences instead of substituting
        // characters.
        string challengeJson=new UTF8Encoding(false,true).GetString(body);
        ChallengeInfo challenge=ChallengePolicy.Validate(challengeJson,origin);
        // Checked after validation, so a challenge can be used only once.
        if(!ReplayGuard.TryConsume(challenge))
        {
            await Json(ctx.Response,409,new{ok=false,code="CHALLENGE_REPLAY",error="Bu giriş isteği kullanıldı. Tarayıcıdan yeniden başlatın."});return;
        }
        accepted=true;
        LoginApproval approval;try{var cards=await TokenService.ScanAsync();
        approval=await form.RequestLoginAsync(cards,challenge)??throw new OperationCanceledException("Giriş onayı iptal edildi.");form.SetCardReady(approval.Card);
        }catch(OperationCanceledException){throw;}catch(Exception ex){form.SetCardMissing();form.SetOperationMessage(ex.Message,false);
        await Json(ctx.Response,400,new{ok=false,code="CARD_NOT_FOUND",error=ex.Message});return;}
        ClientDiagnostics.Write(approval.Card.ModuleId,"PIN_HANDOFF",string.IsNullOrEmpty(approval.Pin)?"empty":"ready");
        if(string.IsNullOrEmpty(approval.Pin))throw new SigningFailure("PIN_HANDOFF_EMPTY");
        // The PIN moves to a local and is blanked on the approval before signing starts.
        object result;string pin=approval.Pin;approval.Pin=string.Empty;try{result=await TokenService.SignAsync(approval.Card,challengeJson,pin);}finally{pin=string.Empty;}
        // Round-tripping the result through JSON gives a dictionary that operation_code can be
        // added to.
        var payload=JsonSerializer.Deserialize<Dictionary<string,JsonElement>>(JsonSerializer.Serialize(result))!;
        payload["operation_code"]=JsonSerializer.SerializeToElement(approval.OperationCode);
        await Json(ctx.Response,200,payload);form.SetStatus("Challenge başarıyla imzalandı.");
        }catch(Exception ex){ClientDiagnostics.Write("sign","REQUEST_FAILED",ex is SigningFailure failure?failure.Code:ex.GetType().Name);
        if(ex is OperationCanceledException){form.SetOperationMessage("İmzalama işlemi iptal edildi.",false);}
        else form.SetOperationMessage(Friendly(ex.Message),false);
        // The client gets only a fixed message per exception kind. Raw exception text is shown
        // only in the local UI through Friendly.
        string message=ex is SigningFailure f?f.Message:ex is OperationCanceledException?"İmzalama iptal edildi veya giriş isteğinin süresi doldu.":(ex is InvalidDataException || ex is JsonException)?"Giriş isteği geçersiz veya süresi dolmuş. Tarayıcıdan yeniden başlatın.":"Kart işlemi tamamlanamadı. Kartı ve sürücüyü kontrol edin.";
        // Releases the gate only if this request took it.
        await Json(ctx.Response,400,new{ok=false,code="SIGN_REQUEST_FAILED",error=message});}finally{if(acquired)OperationGate.Release();if(accepted)form.FinishPortableRequest();}
    }
    /// <summary>
    /// Checks run in order, so a message with both "C_Login" and "token" maps to the PIN message;
    /// unmatched text is returned unchanged.
    /// </summary>
    private static string Friendly(string raw)
    {
        if(raw.Contains("C_Login",StringComparison.OrdinalIgnoreCase))return "PIN doğrulanamadı. PIN kodunuzu kontrol edip tekrar deneyin.";
        if(raw.Contains("kart",StringComparison.OrdinalIgnoreCase)||raw.Contains("token",StringComparison.OrdinalIgnoreCase)||raw.Contains("SLOT",StringComparison.OrdinalIgnoreCase))return "E-İmza kartı bulunamadı. Kartı takıp yeniden deneyin.";
        if(raw.Contains("Challenge",StringComparison.OrdinalIgnoreCase))return "Giriş isteğinin süresi dolmuş veya geçersiz. Tarayıcıdan tekrar giriş başlatın.";
        return raw;
    }
    /// <summary>
    /// Echoes the already checked origin and sets Vary: Origin so cached responses are not shared
    /// across origins.
    /// </summary>
    static void AddCors(LocalHttpResponse r,string origin){r.Headers["Access-Control-Allow-Origin"]=origin;r.Headers["Vary"]="Origin";r.Headers["X-Content-Type-Options"]="nosniff";r.Headers["Access-Control-Allow-Headers"]="Content-Type";r.Headers["Access-Control-Allow-Methods"]="GET,POST,OPTIONS";r.Headers["Cache-Control"]="no-store";}
    static async Task Json(LocalHttpResponse r,int code,object obj)
    {
        r.StatusCode=code;r.ContentType="application/json; charset=utf-8";
        // Sets an exact Content-Length and closes the response after one write.
        byte[] b=JsonSerializer.SerializeToUtf8Bytes(obj);r.ContentLength64=b.Length;await r.OutputStream.WriteAsync(b);await r.CloseAsync();
    }
}
