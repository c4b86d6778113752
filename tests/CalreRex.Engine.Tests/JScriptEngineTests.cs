/*
 * Runs small game scripts through JScriptEngine and checks each path between C# and the script:
 * Initialize reaches the script's Engine constructor, Trigger and Tick call its methods, Serialize
 * returns its serialize result, and the script's global functions reach the hub. Each test builds
 * an engine from a temp file with Create or Start, drives it with the Trigger helper and reads
 * back the script's `seen` with Seen. CaptureConsole checks what the engine logs.
 */
using CalreRex.Engine.Container;
using System.Dynamic;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreRex.Engine.Tests
{
    /// <summary>
    /// The engine is one per process, so the tests run one at a time and each disposes its engine.
    /// The game script keeps what it was last handed in `seen`, which serialize returns as JSON.
    /// </summary>
    public class JScriptEngineTests
    {
        /// <summary>
        /// Trigger names pick extra actions: 'broadcast' calls all three broadcast functions,
        /// 'score' sets a leaderboard entry and then asks for a session sync, 'log' writes to the
        /// console, and 'bad' passes a game id that is not a Guid.
        /// </summary>
        const string GameScript = @"
            class Engine {
                constructor(id, apiKey, state) { this.id = id; this.seen = [id, apiKey, state]; }
                trigger(name, options, sourceType, source) {
                    this.seen = [name, String(options.points), sourceType, String(source.id)];
                    if (name === 'broadcast') {
                        broadcastToHost(this.id, 'toHost', { n: 1 });
                        broadcastToPlayer(this.id, String(source.id), 'toPlayer', { n: 2 });
                        broadcastToPlayers(this.id, 'toPlayers', { n: 3 });
                    }
                    if (name === 'score') { setToLeaderboard(this.id, 'best', source.id, options.points); syncPlayerSessions(this.id); }
                    if (name === 'log') consoleLog('hello from the script');
                    if (name === 'bad') broadcastToHost('not-a-guid', 'toHost', {});
                }
                tick(date) { this.seen = [date.toISOString()]; }
                serialize() { return JSON.stringify(this.seen); }
            }";

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own ids and an
        /// empty hub.
        /// </summary>
        readonly Guid _id = Guid.NewGuid();
        readonly Guid _playerId = Guid.NewGuid();
        readonly RecordingHub _hub = new RecordingHub();

        static JScriptEngine Create(string script)
        {
            // Each call writes the script to a new temp file, because the engine constructor takes
            // a path.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, script);
            return new JScriptEngine(path);
        }

        /// <summary>
        /// Start asserts that Initialize returns true, which these tests get only when no other
        /// game is running.
        /// </summary>
        JScriptEngine Start(string script = GameScript, string state = "")
        {
            var engine = Create(script);
            Assert.True(engine.Initialize(_id, "key", state, _hub));
            return engine;
        }

        /// <summary>
        /// With points 3, the script records "3" and the player id as a string.
        /// </summary>
        void Trigger(JScriptEngine engine, string name, double points = 0)
        {
            dynamic options = new ExpandoObject();
            options.points = points;
            dynamic source = new ExpandoObject();
            source.id = _playerId;
            engine.Trigger(name, options, "player", source);
        }

        /// <summary>
        /// Every caller passes an engine running GameScript, whose serialize always returns JSON,
        /// so the null-forgiving operators hold here.
        /// </summary>
        static string?[] Seen(JScriptEngine engine) => JsonSerializer.Deserialize<string?[]>(engine.Serialize()!)!;

        static string CaptureConsole(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Console.Out is restored in finally, so a failing action does not leave later output
            // going into this buffer.
            try { action(); }
            finally { Console.SetOut(original); }
            return output.ToString();
        }

        [Fact]
        public void InitializeHandsTheIdKeyAndStateToTheScriptOnce()
        {
            using var engine = Create(GameScript);
            // The expected array shows the key a'b'c reaching the script as abc and the empty
            // state as null.
            Assert.True(engine.Initialize(_id, "a'b'c", "", _hub));
            Assert.Equal(new[] { _id.ToString(), "abc", null }, Seen(engine));

            var otherHub = new RecordingHub();
            using (var other = Create("class Engine { trigger() {} }"))
            {
                // A second Initialize while a game runs returns false, and its Trigger still goes
                // to the running game: its three broadcasts plus the three from the later Trigger
                // give six calls on _hub and none on otherHub.
                Assert.False(other.Initialize(Guid.NewGuid(), "other", "", otherHub));
                Trigger(other, "broadcast");
            }
            // Disposing `other`, which does not own the engine, leaves the game running.
            Trigger(engine, "broadcast");
            Assert.Equal(6, _hub.Calls.Count);
            Assert.Empty(otherHub.Calls);
        }

        [Fact]
        public void TriggerHandsTheEventToTheScript()
        {
            using var engine = Start();
            Trigger(engine, "move", 3);
            Assert.Equal(new[] { "move", "3", "player", _playerId.ToString() }, Seen(engine));
        }

        [Fact]
        public void TickHandsTheDateToTheScript()
        {
            using var engine = Start();
            // The UTC time reaches tick as a script Date, whose ISO form has milliseconds and a Z
            // suffix.
            engine.Tick(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            Assert.Equal(new[] { "2026-01-02T03:04:05.000Z" }, Seen(engine));
        }

        [Fact]
        public void SerializeGivesBackTheStateTheScriptWasStartedWith()
        {
            // Backslash, backticks and ${x} must reach the constructor unchanged; the state is the
            // third entry of seen.
            var state = @"{""a"": ""back\slash `tick` ${x}""}";
            using (var engine = Start(state: state))
                Assert.Equal(state, Seen(engine)[2]);

            // A script without a serialize method makes Serialize return null.
            using (var engine = Start("class Engine { trigger() {} }"))
                Assert.Null(engine.Serialize());

            // "{3}" in the script stays as written and is not replaced by the state.
            using (var engine = Start("class Engine { serialize() { return '{3}'; } }", state))
                Assert.Equal("{3}", engine.Serialize());
        }

        [Fact]
        public void BroadcastsReachTheHub()
        {
            using var engine = Start();
            Trigger(engine, "broadcast");
            // The broadcasts arrive in the order the script makes them, each with its options as
            // JSON.
            Assert.Equal(new[]
            {
                $"host {_id} toHost {{\"n\":1}}",
                $"player {_id} {_playerId} toPlayer {{\"n\":2}}",
                $"players {_id} toPlayers {{\"n\":3}}",
            }, _hub.Calls);
        }

        [Fact]
        public void LeaderboardAndSyncReachTheHub()
        {
            using var engine = Start();
            Trigger(engine, "score", 12.5);
            // The score 12.5 comes from options.points and the player id from source.id, and the
            // sync request follows.
            Assert.Equal(new[] { $"leaderboard {_id} best {_playerId} 12.5", $"sync {_id}" }, _hub.Calls);
        }

        [Fact]
        public void ConsoleLogWritesToTheConsole()
        {
            using var engine = Start();
            Assert.Contains("hello from the script", CaptureConsole(() => Trigger(engine, "log")));
        }

        [Fact]
        public void DisposeLetsANewGameStart()
        {
            using (var first = Start())
                Trigger(first, "move");

            using var engine = Start();
            Assert.Equal(new[] { _id.ToString(), "key", null }, Seen(engine));
        }

        [Fact]
        public void AThrowingConstructorIsLoggedAndRethrownAndLeavesNoGame()
        {
            using var engine = Create("class Engine { constructor() { throw new Error('boom'); } }");
            // Initialize logs and then throws, and afterwards Serialize returns null because no
            // game was kept.
            var output = CaptureConsole(() => Assert.ThrowsAny<Exception>(() => engine.Initialize(_id, "key", "", _hub)));
            Assert.Contains("Error initializing JavaScript engine", output);
            Assert.Null(engine.Serialize());

            // The failed engine is dropped, so a new game can start.
            using var next = Start();
            Assert.Equal(new[] { _id.ToString(), "key", null }, Seen(next));
        }

        [Fact]
        public void AnErrorInsideTriggerIsLoggedAndNotThrown()
        {
            using var engine = Start();
            // The invalid game id makes the script's call fail; the error is logged, Trigger
            // returns normally and no hub call is recorded.
            Assert.Contains("Error in trigger method", CaptureConsole(() => Trigger(engine, "bad")));
            Assert.Empty(_hub.Calls);
        }
    }
}
