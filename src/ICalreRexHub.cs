/*
 * Callbacks from an engine to the game server, each keyed by game id: broadcasts to the host, to
 * one player or to all players, leaderboard scores, and a request to sync player sessions.
 */
using System.Dynamic;

namespace CalreRex.Engine.Interface
{
    public interface ICalreRexHub
    {
        void BroadcastEngineToHost(Guid id, string eventName, ExpandoObject options);
        void BroadcastEngineToPlayer(Guid id, Guid playerId, string eventName, ExpandoObject options);
        void BroadcastEngineToPlayers(Guid id, string eventName, ExpandoObject options);
        void SetToLeaderboardFromEngine(Guid id, string leaderboardName, Guid playerId, double score);
        void SyncPlayerSessionsToEngine(Guid id);
    }
}
