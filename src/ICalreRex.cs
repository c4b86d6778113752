/*
 * Contract for a game engine: Initialize it with an id, key, saved state and hub, then Tick it,
 * Trigger events on it and Serialize its state.
 */
using System.Dynamic;

namespace CalreRex.Engine.Interface
{
    public interface ICalreRex
    {
        bool Initialize(Guid id, string apiKey, string state, ICalreRexHub gameHub);
        void Tick(DateTime engineDate);
        void Trigger(string name, ExpandoObject options, string sourceType, ExpandoObject? source = null);
        string? Serialize();
    }
}
