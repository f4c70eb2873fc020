using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.GameData.Characters;

namespace AICompanionMod.Net
{
    /// <summary>
    /// The KOA bridge as seen from each screen: it probes its own KOA,
    /// announces itself to the host, and executes the HTTP calls the world
    /// screen asks for.
    /// </summary>
    internal static class BrainClient
    {
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        // Only the bridge routes this Mod itself calls. A looser check would
        // let a Think message reach any URL.
        private static readonly HashSet<string> POST_ALLOWED = new HashSet<string> { "/api/chat" };
        private static readonly HashSet<string> GET_ALLOWED = new HashSet<string> { "/health", "/api/companion-config" };

        private static IMonitor monitor;
        private static IMultiplayerHelper net;
        private static string modId, modVersion;
        private static Func<string> apiUrl;
        private static Func<string> ownNpcName;
        private static Action<CompanionConfig> onConfig;

        /// <summary>
        /// Alive state and knobs, one copy per screen.
        /// </summary>
        private class State
        {
            public bool probing, helloSent, alive, configWarned;
            public string saidCompanion, saidLook, saidLine;
            public DateTime nextProbe = DateTime.MinValue;
            public string appearanceId = "", uiLang = "", companion = "", danceLine = "";
        }
        private static readonly PerScreen<State> state = new PerScreen<State>(() => new State());
        public static bool Alive { get { return state.Value.alive; } }
        public static string AppearanceId { get { return state.Value.appearanceId; } }
        public static string UiLang { get { return state.Value.uiLang; } }

        public static void Init(IModHelper helper, IMonitor log, IManifest manifest,
                                Func<string> apiUrlGetter, Func<string> npcName, Action<CompanionConfig> configApplied)
        {
            monitor = log;
            net = helper.Multiplayer;
            modId = manifest.UniqueID;
            modVersion = manifest.Version.ToString();
            apiUrl = apiUrlGetter;
            ownNpcName = npcName;
            onConfig = configApplied;
        }

        public static string Base
        {
            get { return ((apiUrl != null ? apiUrl() : null) ?? "http://localhost:3000/api/chat").Replace("/api/chat", ""); }
        }

        public static void Reset() { state.ResetAllScreens(); }
        public static void ResetScreen() { state.Value = new State(); }

        // ----- probing: every screen asks for itself -------------------

        public static void Tick()
        {
            State s = state.Value;
            if (s.probing || DateTime.Now < s.nextProbe) return;
            s.probing = true;
            ProbeAsync(s, Side.Screen);
        }

        private static async Task ProbeAsync(State s, int screen)
        {
            bool alive = false;
            CompanionConfig cfg = null;
            string cfgError = null;

            try
            {
                using (HttpResponseMessage r = await Http.GetAsync(Base + "/health")) alive = r.IsSuccessStatusCode;
            }
            catch { }

            if (alive)
            {
                try
                {
                    string body = await Http.GetStringAsync(Base + "/api/companion-config");
                    cfg = JsonConvert.DeserializeObject<CompanionConfig>(body);
                }
                catch (Exception ex) { cfgError = ex.Message; }
            }

            // game logic belongs to the game thread
            GameThread.Run(screen, () =>
            {
                s.probing = false;
                bool changed = alive != s.alive;
                s.alive = alive;
                // probe quickly until the first hello and after a change, slowly otherwise
                s.nextProbe = DateTime.Now.AddSeconds(s.helloSent && !changed ? 10 : 2);
                if (cfgError != null && !s.configWarned)
                {
                    s.configWarned = true;   // KOA is up but the config call fails: say it once, not forever
                    monitor.Log("[brain-client] companion-config failed: " + cfgError + " (said once until it answers)", LogLevel.Warn);
                }
                if (cfg != null)
                {
                    s.configWarned = false;   // works again: the next failure gets heard
                    // no default here: a missing name means "no appearance"
                    s.appearanceId = cfg.appearanceId ?? "";
                    s.uiLang = cfg.uiLang ?? "";
                    s.companion = cfg.displayName ?? "";
                    s.danceLine = cfg.danceLine ?? "";
                    try { onConfig?.Invoke(cfg); } catch (Exception ex) { monitor.Log($"[brain-client] applying config failed: {ex}", LogLevel.Error); }   // a bad field must not abort announcing ourselves
                }
                if (changed) monitor.Log("[brain-client] koa " + (alive ? "alive" : "dead") + " at " + Base, LogLevel.Info);

                // probes keep running after the first hello: the companion's identity can change in a running game
                bool identityChanged = s.helloSent && (s.companion != s.saidCompanion || s.appearanceId != s.saidLook);
                bool lineChanged = s.helloSent && s.danceLine != s.saidLine;   // the host reads this row live
                if (Context.IsWorldReady && (!s.helloSent || changed || identityChanged || lineChanged)) SendHello(s);
            });
        }

        private static void SendHello(State s)
        {
            // the configured display name wins; the game's character data fills the gaps
            string npc = ownNpcName != null ? ownNpcName() : "";
            string name = s.companion;
            string gender = "";
            CharacterData cdata;
            if (!string.IsNullOrEmpty(npc) && Game1.characterData != null && Game1.characterData.TryGetValue(npc, out cdata) && cdata != null)
            {
                if (string.IsNullOrEmpty(name)) name = cdata.DisplayName ?? "";
                gender = cdata.Gender.ToString();   // "Male" / "Female" -> server LLM gender
            }

            HelloMsg h = new HelloMsg
            {
                koaAlive = s.alive,
                name = Game1.player?.Name ?? "",
                companion = name,
                gender = gender,
                appearanceId = s.appearanceId,
                danceLine = s.danceLine,
                uiLang = s.uiLang,
                modVersion = modVersion,
                process = Side.Process
            };
            s.helloSent = true;
            s.saidCompanion = s.companion;   // whatever identity this hello announced is now the one the server has
            s.saidLook = s.appearanceId;
            s.saidLine = s.danceLine;
            monitor.Log("[brain-client] Hello sent: koa=" + (s.alive ? "alive" : "dead") + " look=" + s.appearanceId, LogLevel.Info);

            if (Side.World) Brain.OnHello(Side.Me, h);   // the world screen is its own host
            else net.SendMessage(h, "koa:hello", new[] { modId }, new[] { Side.Host });
        }

        // ----- executing what the world screen asks ---------------------

        public static void OnThink(long from, ThinkMsg t)
        {
            if (t == null) return;
            if (from != Side.Host)
            {
                monitor.Log($"[brain-client] refused Think #{t.reqId} from {from}: not the host", LogLevel.Warn);
                return;
            }
            int screen = Side.Screen;   // this client may be running more than one KOA, one per splitscreen player
            Execute(t.path, t.method, t.body, (status, body) =>
                GameThread.Run(screen, () => net.SendMessage(
                    new ThoughtMsg { reqId = t.reqId, status = status, body = body },
                    "koa:thought", new[] { modId }, new[] { from })));
        }

        /// <summary>Runs a bridge call, only for the routes and methods the bridge answers.</summary>
        public static void Execute(string path, string method, string body, Action<int, string> cb)
        {
            method = string.IsNullOrEmpty(method) ? "POST" : method.ToUpperInvariant();
            if (!Allowed(path, method))
            {
                monitor.Log($"[brain-client] refused Think {method} {path}: not a bridge route", LogLevel.Warn);
                cb(403, "");
                return;
            }
            if (path == "/api/chat") body = WithScreenFacts(body);   // the HOST builds this body; its STATS/command names are its own
            Task.Run(async () =>
            {
                try
                {
                    HttpResponseMessage r = method == "GET" ? await Http.GetAsync(Base + path)
                                                            : await Http.PostAsync(Base + path, new StringContent(body ?? "", Encoding.UTF8, "application/json"));
                    using (r)
                    {
                        string text = await r.Content.ReadAsStringAsync();
                        cb((int)r.StatusCode, text);
                    }
                }
                catch (Exception ex)
                {
                    monitor.Log($"[brain-client] {method} {path} failed: {ex.Message}", LogLevel.Warn);
                    cb(-1, ex.Message);
                }
            });
        }

        /// <summary>
        /// Replaces the stats and target name the host put in the body with
        /// this screen's own player stats and companion name.
        /// </summary>
        private static string WithScreenFacts(string body)
        {
            if (string.IsNullOrEmpty(body) || !Context.IsWorldReady || Game1.player == null) return body;
            try
            {
                JObject o = JObject.Parse(body);
                if (o["stats"] != null) o["stats"] = "HP:" + Game1.player.health + " EN:" + Game1.player.stamina;
                string npc = ownNpcName != null ? ownNpcName() : null;   // empty: keep what was asked for
                if (o["targetName"] != null && !string.IsNullOrEmpty(npc)) o["targetName"] = npc;
                return o.ToString(Formatting.None);
            }
            catch (Exception ex) { monitor.Log("[brain-client] could not add screen facts: " + ex.Message, LogLevel.Warn); return body; }
        }

        private static bool Allowed(string path, string method)
        {
            if (string.IsNullOrEmpty(path) || path.Contains('?') || path.Contains("..") || path.Contains('\\'))
                return false;
            return method == "GET" ? GET_ALLOWED.Contains(path) : POST_ALLOWED.Contains(path);
        }
    }
}
