// Stand-in for the Steam client library: no Steam here, so the client is not valid until the host
// says otherwise, and a lobby is only a local table of key-value data and its owner, shared by the
// peers of one process; the host says which peer is signed in.
using System.Collections.Generic;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator ulong(SteamId id) => id.Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        /// <summary>False: there is no Steam client here. Only a test's own call sets it.</summary>
        public static bool IsValid { get; set; }
        /// <summary>The signed-in user: none (0) until the host signs a peer in.</summary>
        public static SteamId SteamId { get; set; }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        static readonly Dictionary<ulong, Dictionary<string, string>> tables = new Dictionary<ulong, Dictionary<string, string>>();
        static readonly Dictionary<ulong, SteamId> owners = new Dictionary<ulong, SteamId>();
        public SteamId Id { get; }
        public Lobby(SteamId id) { Id = id; }
        Dictionary<string, string> Table { get { if (!tables.TryGetValue(Id, out var t)) tables[Id] = t = new Dictionary<string, string>(); return t; } }
        /// <summary>The value stored under the key, or an empty string, as Steam answers.</summary>
        public string GetData(string key) => Table.TryGetValue(key, out string v) ? v : "";
        /// <summary>Only the owner may change the lobby's data, as on Steam.</summary>
        public bool SetData(string key, string value) { if (Id.Value == 0 || !IsOwnedBy(SteamClient.SteamId)) return false; Table[key] = value; return true; }
        /// <summary>The member who made the lobby, or the one it was handed on to.</summary>
        public SteamId Owner { get => owners.TryGetValue(Id, out SteamId owner) ? owner : default; set => owners[Id] = value; }
        public bool IsOwnedBy(SteamId id) => id.Value != 0 && Owner.Value == id.Value;
        public IEnumerable<KeyValuePair<string, string>> Data => Table;
    }
}
