/*
 * Runs a whole session over HTTP. A small command server on port 3597 hands out batches and
 * records every posted body, while a Session listening on 3596 is driven through /version and
 * /start.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Newtonsoft.Json.Linq;
using RenvoDex.Cards;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(RenvoDex.Tests.SessionTests))]

namespace RenvoDex.Tests;

public class SessionTests
{
    /// <summary>
    /// Builds the app on the headless platform for every AvaloniaFact in the assembly.
    /// </summary>
    public static Avalonia.AppBuilder BuildAvaloniaApp() => Avalonia.AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A command server: answers each POST with the next batch, then STOP, and keeps the bodies.</summary>
    private static List<JObject> Serve(string url, params string[] batches)
    {
        List<JObject> bodies = new();
        Queue<string> queue = new(batches);
        HttpListener listener = new();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx = await listener.GetContextAsync();
                bodies.Add(JObject.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()));
                // Once the batches run out, every further post is answered with a STOP command.
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(queue.Count > 0 ? queue.Dequeue() : "[{type:13,id:99}]"));
                ctx.Response.Close();
            }
        });
        return bodies;
    }

    [AvaloniaFact]
    public async Task Session_RunsTheBatchesUntilTheFinalCommand()
    {
        // In the first batch READ_CHIP_ID fails with no card selected, so id 3 never runs; the
        // second batch selects slot 0 and ends with REDIRECT.
        var bodies = Serve("http://127.0.0.1:3597/",
            "[{type:4,id:1,sleep:10},{type:6,id:2},{type:4,id:3}]",
            "[{type:11,id:4,slotId:0},{type:6,id:5},{type:9,id:6,url:'https://example.org/done'}]");
        new Session(new Smartcard(), new MainWindow()).Listen(3596);
        HttpClient http = new();
        Assert.Contains("\"version\"", await http.GetStringAsync("http://127.0.0.1:3596/version"));
        StringContent start = new("{sessionid:'s1',cmdurl:'http://127.0.0.1:3597/'}");
        Assert.Equal("https://example.org/done", JObject.Parse(await (await http.PostAsync("http://127.0.0.1:3596/start", start)).Content.ReadAsStringAsync())["redirectUrl"]);

        IEnumerable<string> Ids(int i) => bodies[i]["responses"].Select(r => $"{r["type"]}:{r["id"]}");
        Assert.Equal(new[] { "0:0" }, Ids(0));
        Assert.Equal(new[] { "4:1" }, Ids(1));
        // The second post carries the first batch's error, statusCode 6 and its message, under the
        // session id.
        Assert.Equal(("s1", 6, "No card selected"), ((string)bodies[1]["sessionId"], (int)bodies[1]["statusCode"], (string)bodies[1]["errorMsg"]));
        Assert.Equal(new[] { "11:4", "6:5", "9:6" }, Ids(2));
        // After the final command's answer is posted the session stops, so the server saw three
        // posts.
        Assert.Equal(3, bodies.Count);

        var stop = await http.PostAsync("http://127.0.0.1:3596/start", start);
        // A second start gets STOP from the exhausted server, and STOP's redirect URL is null.
        Assert.Equal(JValue.CreateNull(), JObject.Parse(await stop.Content.ReadAsStringAsync())["redirectUrl"]);
        // A body without cmdurl is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("http://127.0.0.1:3596/start", new StringContent("{}"))).StatusCode);
    }
}
