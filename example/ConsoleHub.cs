// The example's stand-in for the game server's hub: it writes each call to the console.
using CalreRex.Engine.Interface;
using System.Dynamic;
using System.Text.Json;

namespace CalreRex.Engine.Example
{
    /// <summary>
    /// Each hub method prints one line naming the method and its arguments, so an example run shows
    /// every call the script makes to the server.
    /// </summary>
    public class ConsoleHub : ICalreRexHub
    {
        public void BroadcastEngineToHost(Guid id, string eventName, ExpandoObject options)
        {
            // System.Text.Json writes the ExpandoObject as a JSON object of its members, so
            // options holding n = 1 print as {"n":1}.
            Console.WriteLine($"BroadcastEngineToHost game {id} event {eventName} options {JsonSerializer.Serialize(options)}");
        }

        public void BroadcastEngineToPlayer(Guid id, Guid playerId, string eventName, ExpandoObject options)
        {
            Console.WriteLine($"BroadcastEngineToPlayer game {id} player {playerId} event {eventName} options {JsonSerializer.Serialize(options)}");
        }

        public void BroadcastEngineToPlayers(Guid id, string eventName, ExpandoObject options)
        {
            Console.WriteLine($"BroadcastEngineToPlayers game {id} event {eventName} options {JsonSerializer.Serialize(options)}");
        }

        public void SetToLeaderboardFromEngine(Guid id, string leaderboardName, Guid playerId, double score)
        {
            // The score is formatted with the current culture, so 12.5 prints with that culture's
            // decimal separator.
            Console.WriteLine($"SetToLeaderboardFromEngine game {id} leaderboard {leaderboardName} player {playerId} score {score}");
        }

        public void SyncPlayerSessionsToEngine(Guid id)
        {
            Console.WriteLine($"SyncPlayerSessionsToEngine game {id}");
        }
    }
}
