/*
 * Hosts a game script in one Jint JavaScript engine that every instance shares and that is reached
 * only under one static lock. Initialize reads the script file and exposes host callbacks that
 * forward to the game hub. It then runs the script followed by a wrapper that builds a script-side
 * Engine object from the id, key and saved state. Tick, Trigger and Serialize call the wrapper's
 * global functions and log script errors rather than passing them on, while Initialize rethrows.
 * Only the instance whose Initialize built the engine routes callbacks to its hub and frees the
 * engine on Dispose; later instances get false from Initialize and share the running engine.
 */
using CalreRex.Engine.Interface;
using Jint;
using System.Dynamic;

namespace CalreRex.Engine.Container
{
    public class JScriptEngine : ICalreRex, IDisposable
    {
        /// <summary>
        /// Static, so it serializes Initialize, Tick, Trigger, Serialize and Dispose across all
        /// instances, since they all touch the one shared engine.
        /// </summary>
        static object _jsEngineLock = new object();
        private Guid _id;
        private string _apiKey;
        private ICalreRexHub _gameHub;
        /// <summary>
        /// Static: one engine per process for all instances. Null means none has been built yet or
        /// it was released, so the next Initialize builds a new one.
        /// </summary>
        private static Jint.Engine _jsEngine;
        private bool disposedValue;
        /// <summary>
        /// Set only after the script ran without error in this instance's Initialize; Dispose
        /// checks it so that only the builder frees the shared engine.
        /// </summary>
        private bool _ownsJsEngine;
        private readonly string _scriptPath;

        public JScriptEngine(string scriptPath)
        {
            _scriptPath = scriptPath;
        }

        ~JScriptEngine()
        {
            Dispose(false);
        }

        public bool Initialize(Guid id, string apiKey, string state, ICalreRexHub gameHub)
        {
            lock (_jsEngineLock)
            {
                // Only the first caller, or the first after a release, builds the engine. Later
                // callers skip to return false without storing their id, key or hub, so the engine
                // keeps reporting through the builder's hub.
                if (_jsEngine == null)
                {
                    _id = id;
                    _apiKey = apiKey;
                    _gameHub = gameHub;

                    try
                    {
                        var script = File.ReadAllText(_scriptPath);
                        _jsEngine = new Jint.Engine();
                        // Each callback captures this instance, so script calls reach this
                        // instance's _gameHub whichever instance later calls Trigger or Tick.
                        _jsEngine.SetValue("broadcastToHost", new Action<string, string, ExpandoObject>((gameId, eventName, options) =>
                        {
                            BroadcastEngineToHost(gameId, eventName, options);
                        }));
                        _jsEngine.SetValue("broadcastToPlayer", new Action<string, string, string, ExpandoObject>((gameId, playerId, eventName, options) =>
                        {
                            BroadcastEngineToPlayer(gameId, playerId, eventName, options);
                        }));
                        _jsEngine.SetValue("broadcastToPlayers", new Action<string, string, ExpandoObject>((gameId, eventName, options) =>
                        {
                            BroadcastEngineToPlayers(gameId, eventName, options);
                        }));
                        _jsEngine.SetValue("setToLeaderboard", new Action<string, string, Guid, double>((gameId, leaderboardName, playerId, score) =>
                        {
                            SetFromEngineToLeaderboard(gameId, leaderboardName, playerId, score);
                        }));
                        _jsEngine.SetValue("syncPlayerSessions", new Action<string>((gameId) =>
                        {
                            SyncPlayerSessions(gameId);
                        }));
                        _jsEngine.SetValue("consoleLog", new Action<string>((message) =>
                        {
                            ConsoleLog(message);
                        }));

                        // The doubled braces come out as single ones, leaving literal placeholders
                        // {0} to {3}. The script placed at {0} must define an Engine constructor
                        // taking id, key and state, with a trigger method; tick and serialize are
                        // optional and are checked before use.
                        var sb = new System.Text.StringBuilder($@"
					        {{0}}
                            var engine = new Engine('{{1}}','{{2}}',`{{3}}`);
					        function trigger(name, options, sourceType, source) {{
					        return engine.trigger(name, options, sourceType, source);
					        }};
					        function tick(dt) {{
                            if (engine.tick) engine.tick(dt);
					        }};
                            function serialize() {{
                            if (engine.serialize) return engine.serialize();
                            return null;
					        }};");

                        // The id, key and state are filled in before the script is inserted, and the
                        // script only in place of the template's own {0}, which comes before them, so
                        // "{0}".."{3}" inside the script text stays as written.
                        sb.Replace("{1}", id.ToString());
                        // Single quotes are removed because the key sits inside a single-quoted JS
                        // string, so a key ab'c becomes abc.
                        sb.Replace("{2}", apiKey.Replace("'", ""));
                        if (string.IsNullOrEmpty(state))
                        {
                            // A null or empty state passes JS null rather than an empty template
                            // literal, removing the backticks along with the placeholder.
                            sb.Replace("`{3}`", "null");
                        }
                        else
                        {
                            // Backslashes are doubled first so the escapes added next aren't
                            // doubled again. Backticks and dollar signs are then escaped so the
                            // state can't end the template literal or open a ${...} substitution;
                            // for example a`b becomes a\`b.
                            sb.Replace("{3}", state.Replace("\\", "\\\\").Replace("`", "\\`").Replace("$", "\\$"));
                        }
                        // The count argument limits the search to the first {0}, which is the
                        // template's own.
                        sb.Replace("{0}", script, 0, sb.ToString().IndexOf("{0}") + 3);

                        // A throw here is logged and rethrown, and _jsEngine is cleared, so a
                        // later Initialize can build a new engine.
                        _jsEngine.Execute(sb.ToString());
                        _ownsJsEngine = true;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // File.ReadAllText can fail before any engine exists, hence the
                        // null-conditional Dispose below.
                        var err = ex.ToString();
                        ConsoleLog($"Error initializing JavaScript engine: {err}");
                        _jsEngine?.Dispose();
                        _jsEngine = null;
                        throw;
                    }
                }

                // An engine is already running, which is reported as false rather than as an
                // error.
                return false;
            }
        }

        public void Tick(DateTime engineDate)
        {
            lock (_jsEngineLock)
            {
                if (_jsEngine != null)
                {
                    // If the script's global engine converts to null, the tick is skipped quietly,
                    // unlike Trigger and Serialize, which throw.
                    var isAlive = _jsEngine.GetValue("engine").ToObject();
                    if (isAlive == null)
                        return;

                    try
                    {
                        // Script errors are logged and swallowed here, so a failing tick doesn't
                        // reach the caller.
                        _jsEngine.Invoke("tick", engineDate);
                    }
                    catch (Exception ex)
                    {
                        var err = ex.ToString();
                        ConsoleLog($"Error in tick method: {err}");
                    }
                }
            }
        }

        public void Trigger(string name, ExpandoObject options, string sourceType, ExpandoObject? source = null)
        {
            lock (_jsEngineLock)
            {
                if (_jsEngine != null)
                {
                    var isAlive = _jsEngine.GetValue("engine").ToObject();
                    if (isAlive == null)
                        throw new InvalidOperationException("JS Engine Not Found.");

                    try
                    {
                        // Errors thrown by the script, or by a callback it makes, such as
                        // Guid.Parse on a malformed id, are logged here and not passed to the
                        // caller.
                        _jsEngine.Invoke("trigger", name, options, sourceType, source);
                    }
                    catch (Exception ex)
                    {
                        var err = ex.ToString();
                        ConsoleLog($"Error in trigger method: {err}");
                    }
                }
            }
        }

        public string? Serialize()
        {
            lock (_jsEngineLock)
            {
                if (_jsEngine != null)
                {
                    var isAlive = _jsEngine.GetValue("engine").ToObject();
                    if (isAlive == null)
                        throw new InvalidOperationException("JS Engine Not Found.");

                    try
                    {
                        var result = _jsEngine.Invoke("serialize");
                        // When the script has no serialize method, the wrapper returns null, so
                        // the result here is null as well.
                        if (result == null || result.IsUndefined() || result.IsNull())
                            return null;

                        return result.ToString();
                    }
                    catch (Exception ex)
                    {
                        var err = ex.ToString();
                        ConsoleLog($"Error in serialize method: {err}");
                        return null;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The script passes the id as a string, and it is parsed to a Guid; a malformed one throws
        /// FormatException. These callbacks do nothing when no hub was given.
        /// </summary>
        public void BroadcastEngineToHost(string id, string eventName, ExpandoObject options)
        {
            if (_gameHub != null)
                _gameHub.BroadcastEngineToHost(Guid.Parse(id), eventName, options);
        }

        public void BroadcastEngineToPlayer(string id, string playerId, string eventName, ExpandoObject options)
        {
            if (_gameHub != null)
                _gameHub.BroadcastEngineToPlayer(Guid.Parse(id), Guid.Parse(playerId), eventName, options);
        }

        public void BroadcastEngineToPlayers(string id, string eventName, ExpandoObject options)
        {
            if (_gameHub != null)
                _gameHub.BroadcastEngineToPlayers(Guid.Parse(id), eventName, options);
        }

        /// <summary>
        /// Unlike the other callbacks, playerId arrives already typed as a Guid rather than as a
        /// string to parse.
        /// </summary>
        public void SetFromEngineToLeaderboard(string id, string leaderboardName, Guid playerId, double score)
        {
            if (_gameHub != null)
                _gameHub.SetToLeaderboardFromEngine(Guid.Parse(id), leaderboardName, playerId, score);
        }

        public void SyncPlayerSessions(string id)
        {
            if (_gameHub != null)
                _gameHub.SyncPlayerSessionsToEngine(Guid.Parse(id));
        }

        public void ConsoleLog(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// The finalizer path (disposing false) leaves the shared engine alone; only an explicit
        /// Dispose of the instance whose Initialize built it releases it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (_jsEngineLock)
            {
                if (!disposedValue)
                {
                    if (disposing && _ownsJsEngine)
                    {
                        _jsEngine?.Dispose();
                        _jsEngine = null;
                    }

                    // A second call, from Dispose or the finalizer, does nothing.
                    disposedValue = true;
                }
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            // The finalizer would only call Dispose(false), which has nothing left to do after
            // this, so it is skipped.
            GC.SuppressFinalize(this);
        }
    }

}
