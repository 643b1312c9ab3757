using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using Newtonsoft.Json;
using RenvoDex.Cards;
using RenvoDex.Data;
using SolviDor.Logging;

namespace RenvoDex;

/// <summary>The local endpoint (GET /version, POST /start) and the session loop with the session's server.</summary>
public class Session
{
    private static readonly HttpClient http = new();
    private readonly Smartcard sc;
    private readonly MainWindow owner;

    public Session(Smartcard sc, MainWindow owner)
    {
        this.sc = sc;
        this.owner = owner;
    }

    public async void Listen(int port)
    {
        HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        owner.Status = $"Listening on http://127.0.0.1:{port}/";
        while (true)
        {
            // Each request is handled without being awaited, so a running session doesn't block
            // /version or another /start.
            _ = Handle(await listener.GetContextAsync());
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        object answer;
        try
        {
            string route = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
            if (route == "GET /version")
            {
                answer = new Data.Version();
            }
            else if (route == "POST /start")
            {
                Start start = JsonConvert.DeserializeObject<Start>(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
                if (start?.cmdurl == null)
                {
                    throw new JsonException("Not a start: sessionid and cmdurl are wanted");
                }
                answer = new { redirectUrl = await Run(start) };
            }
            else
            {
                ctx.Response.StatusCode = 404;
                answer = new { error = "Not found" };
            }
        }
        catch (Exception ex)
        {
            MetaLogging.Instance().LogError("Request failed", ex);
            // JSON errors, malformed bodies and a missing cmdurl alike, give 400; anything else,
            // such as a failing command server, gives 500.
            ctx.Response.StatusCode = ex is JsonException ? 400 : 500;
            answer = new { error = ex.Message };
        }
        byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(body);
        ctx.Response.Close();
    }

    /// <summary>Runs a session; answers the redirect URL of its final command.</summary>
    public async Task<string> Run(Start start)
    {
        owner.Status = $"Session {start.sessionid} running";
        BkuResp resp = new() { sessionId = start.sessionid };
        resp.responses.Add(new BkuRespStart());
        BaseCmdFinal final = null;
        while (true)
        {
            HttpResponseMessage answer = await http.PostAsync(start.cmdurl,
                new StringContent(JsonConvert.SerializeObject(resp), Encoding.UTF8, "application/json"));
            // The final command's responses have just been posted; the server's reply to that post
            // is not read.
            if (final != null)
            {
                owner.Status = $"Session {start.sessionid} ended";
                return final.redirectUrl;
            }
            // A non-success reply throws, which ends the session with a 500 to the /start caller.
            answer.EnsureSuccessStatusCode();
            List<BaseCmd> cmds = JsonConvert.DeserializeObject<List<BaseCmd>>(await answer.Content.ReadAsStringAsync(), new BkuCmdConverter());
            resp = new() { sessionId = start.sessionid };
            // Commands run on the UI thread because they may open dialogs owned by the main
            // window.
            final = await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                foreach (BaseCmd cmd in cmds)
                {
                    if (!await cmd.run(sc, resp, owner))
                    {
                        // A failed command skips the rest of its batch; the session goes on and
                        // posts what was recorded, the error included.
                        break;
                    }
                    // Only a final command that succeeded ends the session.
                    if (cmd is BaseCmdFinal f)
                    {
                        return f;
                    }
                }
                return null;
            });
        }
    }
}
