// Stand-in for the KOA brain server (the maker's server, which can't be had).
// Answers the mod's HTTP calls on loopback; every reply is computed from its request.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KoaBrain
{
    internal static class Program
    {
        private static readonly Dictionary<string, string> Opt = new() { ["port"] = "3000", ["name"] = "Koa", ["char"] = "koa", ["look"] = "", ["line"] = "auto", ["delay"] = "0", ["stt"] = "", ["interim"] = "" };
        private static readonly Dictionary<string, byte[]> Audio = new();
        private static readonly Queue<string> Heard = new();
        private static string interim = "";
        private static bool listening;
        private static int nextAudio;
        private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--") && Opt.ContainsKey(args[i][2..]) && i + 1 < args.Length) Opt[args[i][2..]] = args[++i];
                else { Console.Error.WriteLine("usage: Brain [--port 3000] [--name Koa] [--char koa] [--look <10 hex>] [--line auto] [--delay <ms before each /api/chat reply>] [--stt <heard text>] [--interim <text>]"); Environment.Exit(2); }
            }
            if (Opt["stt"] != "") Heard.Enqueue(Opt["stt"]);   // as if posted to /api/stt at start
            interim = Opt["interim"];
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{Opt["port"]}/");
            http.Prefixes.Add($"http://localhost:{Opt["port"]}/");
            http.Start();
            Console.WriteLine($"[brain] KOA brain stand-in on http://localhost:{Opt["port"]} as {Opt["name"]} ({Opt["char"]}), look '{Opt["look"]}', dance line '{Opt["line"]}'");
            while (true)
            {
                HttpListenerContext ctx = http.GetContext();
                try { Handle(ctx); }
                catch (Exception ex)
                {
                    Console.WriteLine($"[brain]   ! {ex.Message}");
                    Send(ctx, 400, Encoding.UTF8.GetBytes(ex.Message), "text/plain");
                }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            string method = ctx.Request.HttpMethod, path = ctx.Request.Url.AbsolutePath;
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JsonNode j = body.Trim().Length > 0 ? JsonNode.Parse(body) : null;
            Console.WriteLine($"[brain] {method} {path}{Summary(path, j, body)}");

            var ok = new JsonObject { ["ok"] = true };
            switch (method + " " + path)
            {
                case "GET /health": Json(ctx, ok); return;
                case "GET /api/companion-config":
                    Json(ctx, new JsonObject { ["displayName"] = Opt["name"], ["charName"] = Opt["char"], ["uiLang"] = "en", ["appearanceId"] = Opt["look"], ["danceLine"] = Opt["line"] });
                    return;
                case "POST /api/chat":
                    JsonObject reply = Chat(j, body);
                    Task.Delay(int.Parse(Opt["delay"])).ContinueWith(_ => Json(ctx, reply));
                    return;
                case "POST /api/save-day":
                case "POST /api/load-day": Json(ctx, ok); return;
                case "POST /api/stt-toggle":
                    listening = j?["listening"]?.GetValue<bool>() ?? false;
                    Console.WriteLine($"[brain]   listening = {listening}");
                    Json(ctx, ok);
                    return;
                case "POST /api/stt":
                    if (!string.IsNullOrEmpty(S(j, "text"))) Heard.Enqueue(S(j, "text"));
                    Json(ctx, ok);
                    return;
                case "GET /api/stt-text":
                    string said = Heard.Count > 0 ? Heard.Dequeue() : "";
                    Json(ctx, new JsonObject { ["hasText"] = said != "", ["text"] = said });
                    return;
                case "POST /api/stt-interim": interim = S(j, "text") ?? ""; Json(ctx, ok); return;
                case "GET /api/stt-interim": Json(ctx, new JsonObject { ["text"] = interim }); return;
            }
            if (method == "GET" && path.StartsWith("/audio/") && path.EndsWith(".wav") && Audio.TryGetValue(path[7..^4], out byte[] wav))
                Send(ctx, 200, wav, "audio/wav");
            else
                Send(ctx, 404, Encoding.UTF8.GetBytes("not found"), "text/plain");
        }

        /// <summary>The reply to one event: text from its type and words, fields from the player's "!" words.</summary>
        private static JsonObject Chat(JsonNode j, string body)
        {
            string type = S(j, "type") ?? "chat";
            string name = Opt["name"];
            JsonNode table = j?["table"];
            JsonNode last = (table?["lines"] as JsonArray)?.LastOrDefault();
            string raw = First(S(j, "customContent"), type == "chat" ? S(last, "text") : null) ?? "";

            string action = null, notice = null, said;
            double? hours = null;
            bool diagnostic = false;
            var words = new List<string>();
            foreach (string w in raw.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string k = w.Length > 1 && w[0] == '!' ? w[1..] : null;
                if (k == null) words.Add(w);
                else if (k.StartsWith("hours=")) { if (double.TryParse(k[6..], NumberStyles.Float, CultureInfo.InvariantCulture, out double h)) hours = h; }
                else if (k == "posted" || k == "drafted") notice = k;
                else if (k == "diagnostic") diagnostic = true;
                else action = k;
            }
            said = string.Join(" ", words);

            string item = First(S(j, "giftItem"), S(j, "giftName"));
            string about = First(S(j, "workTypeContext"), S(j, "outingReturnContext"), S(j, "morningGreetingContext"), S(j, "errandReturnContext"),
                                 S(j, "gatherReturnContext"), S(j, "romanceTrigger"), S(j, "seasonErrandDone"));
            string text = type switch
            {
                "chat" => said != "" ? $"You said \"{said}\"." : "You called me?",
                "gift" => $"Thank you for the {item ?? "gift"}!",
                "work_done" => $"I'm done with the {about ?? "work"} work.",
                "outing_return" => $"I'm back from my outing. {about}".Trim(),
                "errand_return" or "gather_return" => $"I'm back from the errand. {about}".Trim(),
                "morning_greeting" => $"Good morning! {about}".Trim(),
                "night_greeting" => "Good night, sleep well.",
                "late_night_mine" => $"It's getting late down here in the mine (warning {S(j, "lateNightMinutes")}).",
                _ => $"I noticed: {type.Replace('_', ' ')}{(item != null ? " (" + item + ")" : "")}{(about != null ? " - " + about : "")}." + (said != "" ? $" \"{said}\"" : "")
            };
            if (S(table, "calledBy") != null) text += $" {S(table, "calledBy")} called me.";
            JsonNode other = (table?["lines"] as JsonArray)?.LastOrDefault(l => !raw.Contains(S(l, "text") ?? ""));   // the latest line not being answered here
            if (other != null) text += $" Last at the table, #{S(other, "n")}: \"{S(other, "text")}\"";
            if (table?["whisper"]?.GetValue<bool>() == true) text = "(whispering) " + text;
            if (diagnostic)
                text = $"Diagnostic for {name}: type={type}, {body.Length} bytes, fields {string.Join(",", j.AsObject().Select(p => p.Key))}, " +
                       $"table {TableInfo(table)}, said \"{said}\".";

            string id = (++nextAudio).ToString();
            Audio[id] = Wav(text);
            Console.WriteLine($"[brain]   -> {name}: {text} | action={action} hours={hours} notice={notice} diagnostic={diagnostic} audio={id}");
            return new JsonObject
            {
                ["characterName"] = name, ["text"] = text, ["action"] = action, ["audioUrl"] = $"/audio/{id}.wav",
                ["outingHours"] = hours, ["momentsNotice"] = notice, ["diagnostic"] = diagnostic
            };
        }

        /// <summary>16-bit mono 22050 Hz PCM: 50 ms of tone a character, its pitch from the character.</summary>
        private static byte[] Wav(string text)
        {
            const int rate = 22050, per = rate / 20;
            int n = Math.Min(text.Length, 400) * per;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(n * 2);
            for (int i = 0; i < n; i++)
            {
                char ch = text[i / per];
                double f = char.IsWhiteSpace(ch) ? 0 : 220 + ch % 32 * 15;
                w.Write((short)(Math.Sin(2 * Math.PI * f * i / rate) * 6000));
            }
            w.Flush();
            return ms.ToArray();
        }

        private static string Summary(string path, JsonNode j, string body)
        {
            if (j == null) return "";
            if (path != "/api/chat") return " " + (body.Length > 120 ? body[..120] + "..." : body);
            return $" type={S(j, "type")} characterName={S(j, "npcName")} customContent='{S(j, "customContent")}'" +
                   (First(S(j, "giftItem"), S(j, "giftName")) is string g ? $" gift={g}" : "") +
                   (j["table"] != null ? $" table: {TableInfo(j["table"])}" : "");
        }

        private static string TableInfo(JsonNode t)
        {
            if (t == null) return "none";
            var lines = t["lines"] as JsonArray;
            JsonNode last = lines?.LastOrDefault();
            return $"{lines?.Count ?? 0} lines" + (last != null ? $" (last #{S(last, "n")} {S(last, "name")}: '{S(last, "text")}')" : "") +
                   $" calledBy={S(t, "calledBy") ?? "-"} calls=[{string.Join(",", (t["calls"] as JsonArray ?? new JsonArray()).Select(c => c?.ToString()))}]" +
                   $" whisper={S(t, "whisper") ?? "false"}";
        }

        private static string S(JsonNode n, string key) => n is JsonObject o ? o[key]?.ToString() : null;
        private static string First(params string[] s) => s.FirstOrDefault(x => !string.IsNullOrEmpty(x));

        private static void Json(HttpListenerContext ctx, JsonNode n) => Send(ctx, 200, Encoding.UTF8.GetBytes(n.ToJsonString(Plain)), "application/json");

        private static void Send(HttpListenerContext ctx, int status, byte[] data, string type)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data);
            ctx.Response.Close();
        }
    }
}
