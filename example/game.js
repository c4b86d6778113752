// A small game: players join and score points; the state is the players' totals and the tick count.
class Engine {
    constructor(id, apiKey, state) {
        this.id = id;
        this.state = state ? JSON.parse(state) : { scores: {}, ticks: 0 };
    }

    trigger(name, options, sourceType, source) {
        const playerId = String(source.id);
        const scores = this.state.scores;
        if (name === 'join') {
            if (!(playerId in scores)) scores[playerId] = 0;
            broadcastToPlayer(this.id, playerId, 'welcome', { score: scores[playerId] });
            broadcastToPlayers(this.id, 'players', { count: Object.keys(scores).length });
            syncPlayerSessions(this.id);
        } else if (name === 'score') {
            scores[playerId] = (scores[playerId] || 0) + options.points;
            setToLeaderboard(this.id, 'score', source.id, scores[playerId]);
            broadcastToHost(this.id, 'score', { player: playerId, total: scores[playerId] });
        } else {
            consoleLog(`Unknown event: ${name}`);
        }
    }

    tick(date) {
        this.state.ticks++;
    }

    serialize() {
        return JSON.stringify(this.state);
    }
}
