// Stand-in for SMAPI 4's events (StardewModdingAPI.Events): the events and arguments RenvedorMod uses.
// The host raises them through ModEvents.Instance, on the screen whose turn it is.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using StardewModdingAPI;
using StardewValley;

namespace StardewModdingAPI.Events
{
    public class GameLaunchedEventArgs : EventArgs { }
    public class SaveLoadedEventArgs : EventArgs { }
    public class DayStartedEventArgs : EventArgs { }
    public class DayEndingEventArgs : EventArgs { }
    public class SavingEventArgs : EventArgs { }
    public class SavedEventArgs : EventArgs { }
    public class ReturnedToTitleEventArgs : EventArgs { }

    public class UpdateTickedEventArgs : EventArgs
    {
        public uint Ticks { get; init; }
        public bool IsMultipleOf(uint number) => Ticks % number == 0;
    }

    public class TimeChangedEventArgs : EventArgs
    {
        public int NewTime { get; init; }
    }

    public class ButtonPressedEventArgs : EventArgs
    {
        public SButton Button { get; init; }
    }

    public class InventoryChangedEventArgs : EventArgs
    {
        public IEnumerable<Item> Added { get; init; } = Array.Empty<Item>();
        public IEnumerable<Item> Removed { get; init; } = Array.Empty<Item>();
    }

    public class ModMessageReceivedEventArgs : EventArgs
    {
        public long FromPlayerID { get; init; }
        public string FromModID { get; init; }
        public string Type { get; init; }
        public string Json { get; init; }
        public TModel ReadAs<TModel>() => JsonConvert.DeserializeObject<TModel>(Json);
    }

    public class PeerConnectedEventArgs : EventArgs
    {
        public IMultiplayerPeer Peer { get; init; }
    }

    public class PeerDisconnectedEventArgs : EventArgs
    {
        public IMultiplayerPeer Peer { get; init; }
    }

    public enum AssetLoadPriority { Low = -1000, Medium = 0, High = 1000, Exclusive = int.MaxValue }
    public enum AssetEditPriority { Early = -1000, Default = 0, Late = 1000 }

    public interface IAssetName
    {
        bool IsEquivalentTo(string assetName);
    }

    public class AssetName : IAssetName
    {
        public AssetName(string name) { Name = name.Replace('\\', '/'); }
        public string Name { get; }
        public bool IsEquivalentTo(string assetName) => string.Equals(Name, assetName?.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
        public override string ToString() => Name;
    }

    public class AssetRequestedEventArgs : EventArgs
    {
        internal readonly List<(int priority, Func<object> load)> Loads = new();
        internal readonly List<(int priority, Action<IAssetData> edit)> Edits = new();
        public AssetRequestedEventArgs(string name) { NameWithoutLocale = new AssetName(name); }
        public IAssetName NameWithoutLocale { get; }
        public void LoadFrom(Func<object> load, AssetLoadPriority priority) => Loads.Add(((int)priority, load));
        public void Edit(Action<IAssetData> apply, AssetEditPriority priority = AssetEditPriority.Default) => Edits.Add(((int)priority, apply));
    }

    public class Event<TArgs> where TArgs : EventArgs
    {
        private readonly List<EventHandler<TArgs>> handlers = new();
        public void Add(EventHandler<TArgs> h) => handlers.Add(h);
        public void Remove(EventHandler<TArgs> h) => handlers.Remove(h);

        /// <summary>Runs every handler; like SMAPI, a handler's error is logged and the others still run.</summary>
        public void Raise(TArgs args)
        {
            foreach (var h in handlers.ToArray())
            {
                try { h(null, args); }
                catch (Exception ex) { new Monitor("SMAPI").Log($"An event handler failed: {ex}", LogLevel.Error); }
            }
        }
    }

    public class GameLoopEvents
    {
        public event EventHandler<GameLaunchedEventArgs> GameLaunched { add => OnGameLaunched.Add(value); remove => OnGameLaunched.Remove(value); }
        public readonly Event<GameLaunchedEventArgs> OnGameLaunched = new();
        public event EventHandler<SaveLoadedEventArgs> SaveLoaded { add => OnSaveLoaded.Add(value); remove => OnSaveLoaded.Remove(value); }
        public readonly Event<SaveLoadedEventArgs> OnSaveLoaded = new();
        public event EventHandler<DayStartedEventArgs> DayStarted { add => OnDayStarted.Add(value); remove => OnDayStarted.Remove(value); }
        public readonly Event<DayStartedEventArgs> OnDayStarted = new();
        public event EventHandler<DayEndingEventArgs> DayEnding { add => OnDayEnding.Add(value); remove => OnDayEnding.Remove(value); }
        public readonly Event<DayEndingEventArgs> OnDayEnding = new();
        public event EventHandler<SavingEventArgs> Saving { add => OnSaving.Add(value); remove => OnSaving.Remove(value); }
        public readonly Event<SavingEventArgs> OnSaving = new();
        public event EventHandler<SavedEventArgs> Saved { add => OnSaved.Add(value); remove => OnSaved.Remove(value); }
        public readonly Event<SavedEventArgs> OnSaved = new();
        /// <summary>
        /// A plain event with no Event wrapper, so ModEvents has no way to raise it and its
        /// handlers never run, unlike SMAPI, which raises it when the player returns to the title
        /// screen.
        /// </summary>
        public event EventHandler<ReturnedToTitleEventArgs> ReturnedToTitle;
        public event EventHandler<UpdateTickedEventArgs> UpdateTicked { add => OnUpdateTicked.Add(value); remove => OnUpdateTicked.Remove(value); }
        public readonly Event<UpdateTickedEventArgs> OnUpdateTicked = new();
        public event EventHandler<TimeChangedEventArgs> TimeChanged { add => OnTimeChanged.Add(value); remove => OnTimeChanged.Remove(value); }
        public readonly Event<TimeChangedEventArgs> OnTimeChanged = new();
    }

    public class InputEvents { public event EventHandler<ButtonPressedEventArgs> ButtonPressed { add => OnButtonPressed.Add(value); remove => OnButtonPressed.Remove(value); }
        public readonly Event<ButtonPressedEventArgs> OnButtonPressed = new(); }
    public class PlayerEvents { public event EventHandler<InventoryChangedEventArgs> InventoryChanged { add => OnInventoryChanged.Add(value); remove => OnInventoryChanged.Remove(value); }
        public readonly Event<InventoryChangedEventArgs> OnInventoryChanged = new(); }
    public class ContentEvents { public event EventHandler<AssetRequestedEventArgs> AssetRequested { add => OnAssetRequested.Add(value); remove => OnAssetRequested.Remove(value); }
        public readonly Event<AssetRequestedEventArgs> OnAssetRequested = new(); }

    public class MultiplayerEvents
    {
        public event EventHandler<ModMessageReceivedEventArgs> ModMessageReceived { add => OnModMessageReceived.Add(value); remove => OnModMessageReceived.Remove(value); }
        public readonly Event<ModMessageReceivedEventArgs> OnModMessageReceived = new();
        public event EventHandler<PeerConnectedEventArgs> PeerConnected { add => OnPeerConnected.Add(value); remove => OnPeerConnected.Remove(value); }
        public readonly Event<PeerConnectedEventArgs> OnPeerConnected = new();
        public event EventHandler<PeerDisconnectedEventArgs> PeerDisconnected { add => OnPeerDisconnected.Add(value); remove => OnPeerDisconnected.Remove(value); }
        public readonly Event<PeerDisconnectedEventArgs> OnPeerDisconnected = new();
    }

    public interface IModEvents
    {
        GameLoopEvents GameLoop { get; }
        InputEvents Input { get; }
        PlayerEvents Player { get; }
        ContentEvents Content { get; }
        MultiplayerEvents Multiplayer { get; }
    }

    public class ModEvents : IModEvents
    {
        public static readonly ModEvents Instance = new();
        public GameLoopEvents GameLoop { get; } = new();
        public InputEvents Input { get; } = new();
        public PlayerEvents Player { get; } = new();
        public ContentEvents Content { get; } = new();
        public MultiplayerEvents Multiplayer { get; } = new();
    }
}

namespace StardewModdingAPI
{
    using StardewModdingAPI.Events;

    public interface IAssetData
    {
        IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>();
        IAssetDataForImage AsImage();
    }

    public interface IAssetDataForDictionary<TKey, TValue> { IDictionary<TKey, TValue> Data { get; } }
    public interface IAssetDataForImage { void ReplaceWith(Microsoft.Xna.Framework.Graphics.Texture2D source); }

    public class AssetData : IAssetData, IAssetDataForImage
    {
        public object Data { get; set; }
        private class Dict<TKey, TValue> : IAssetDataForDictionary<TKey, TValue> { public IDictionary<TKey, TValue> Data { get; init; } }
        public IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() => new Dict<TKey, TValue> { Data = (IDictionary<TKey, TValue>)Data };
        public IAssetDataForImage AsImage() => this;
        public void ReplaceWith(Microsoft.Xna.Framework.Graphics.Texture2D source) => Data = source;
    }
}
