using CalreRex.Engine.Container;
using System.Dynamic;

namespace CalreRex.Engine.Example
{
    public class Program
    {
        // Fixed player ids, so that a run from a saved state goes on with the same players.
        static readonly Guid[] PlayerIds = { Guid.Parse("11111111-1111-1111-1111-111111111111"), Guid.Parse("22222222-2222-2222-2222-222222222222") };

        public static void Main(string[] args)
        {
            var state = args.Length > 1 ? File.ReadAllText(args[1]).Trim() : "";
            using (var engine = new JScriptEngine(args[0]))
            {
                Console.WriteLine($"Initialize: {engine.Initialize(Guid.NewGuid(), "example-key", state, new ConsoleHub())}");
                foreach (var playerId in PlayerIds)
                    engine.Trigger("join", new ExpandoObject(), "player", Player(playerId));

                var points = 10;
                foreach (var playerId in PlayerIds)
                {
                    dynamic options = new ExpandoObject();
                    options.points = points;
                    points += 5;
                    engine.Trigger("score", options, "player", Player(playerId));
                }

                engine.Tick(DateTime.UtcNow);
                // The last line is the saved state alone, for a later run's second argument.
                Console.WriteLine(engine.Serialize());
            }
        }

        static ExpandoObject Player(Guid id)
        {
            dynamic player = new ExpandoObject();
            player.id = id;
            return player;
        }
    }
}
