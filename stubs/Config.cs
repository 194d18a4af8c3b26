// Stand-in for the game's API: the client settings stores, a float and an int store.
using System.Collections.Generic;

namespace Vintagestory.API.Config
{
    public interface ISettingsClass<T>
    {
        T Get(string key, T defaultValue = default);
        void Set(string key, T value, bool shouldTriggerWatchers);
    }

    public interface ISettings
    {
        ISettingsClass<float> Float { get; }
        ISettingsClass<int> Int { get; }
    }

    /// <summary>The stores of one player's settings; a second client can start from the same instance.</summary>
    public class ClientSettings : ISettings
    {
        public ISettingsClass<float> Float { get; } = new Store<float>();
        public ISettingsClass<int> Int { get; } = new Store<int>();

        public class Store<T> : ISettingsClass<T>
        {
            public readonly SortedDictionary<string, T> Values = new SortedDictionary<string, T>();

            public T Get(string key, T defaultValue = default) => Values.TryGetValue(key, out var v) ? v : defaultValue;

            public void Set(string key, T value, bool shouldTriggerWatchers) => Values[key] = value;
        }
    }
}
