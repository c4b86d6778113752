/*
 * Each call is written as a short tag (host, player, players, leaderboard or sync) followed by its
 * arguments, so a test can check a whole sequence of calls, in order, with a single equality check
 * on Calls.
 */
using CalreRex.Engine.Interface;
using System.Dynamic;
using System.Text.Json;

namespace CalreRex.Engine.Tests
{
    /// <summary>
    /// Stands in for the game server's hub: each call is kept as one line of text.
    /// </summary>
    public class RecordingHub : ICalreRexHub
    {
        /// <summary>
        /// Calls are appended in the order they arrive, and the list is never cleared, so it holds
        /// everything since the hub was made.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        /// <summary>
        /// ExpandoObject options serialize as a JSON object of their members, so { n: 1 } from the
        /// script is recorded as {"n":1}.
        /// </summary>
        public void BroadcastEngineToHost(Guid id, string eventName, ExpandoObject options) =>
            Calls.Add($"host {id} {eventName} {JsonSerializer.Serialize(options)}");

        public void BroadcastEngineToPlayer(Guid id, Guid playerId, string eventName, ExpandoObject options) =>
            Calls.Add($"player {id} {playerId} {eventName} {JsonSerializer.Serialize(options)}");

        public void BroadcastEngineToPlayers(Guid id, string eventName, ExpandoObject options) =>
            Calls.Add($"players {id} {eventName} {JsonSerializer.Serialize(options)}");

        public void SetToLeaderboardFromEngine(Guid id, string leaderboardName, Guid playerId, double score) =>
            Calls.Add($"leaderboard {id} {leaderboardName} {playerId} {score}");

        public void SyncPlayerSessionsToEngine(Guid id) =>
            Calls.Add($"sync {id}");
    }
}
