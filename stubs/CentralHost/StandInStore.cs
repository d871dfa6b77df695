// A plain stand-in for the central host, a server that manages other machines and is not in the
// repository. This file holds what the stand-in keeps in memory and loads the seed.
//
// Seed format: one JSON object; every member is optional, names are matched ignoring case, and
// the objects inside are the clients' RESTData shapes (public field names), stored and returned as
// given. Secrets in them (Encrypted*, EncryptedPrivateKey) are stored as given: whoever writes the
// seed encrypts them for the tech, as the agents and managers would.
//
// {
//   "Options":          { "<name>": "<string value>", ... },     GET /tech/options/all
//   "AllowMFAReset":    true | false,                            GET /tech/mfareset (Data "true"/"false")
//   "Releases":         { "<product>/<platform>/<stability>": { ReleaseInformation } },
//                                                                GET /release/{product}/{platform}/{stability} ({} when absent)
//   "Images":           { "<path>": "<base64 bytes>" },          GET /tech/image/{path}
//   "AccountInfo":      [ AccountInfo, ... ],                    GET /tech/account_info/list and /{DomainId}
//   "AccountInfoHistory": { "<DomainId>": [ ArchiveAccountInfo, ... ] },
//                                                                GET /tech/account_info/history/{DomainId}[/{start}/{end}]
//   "Leafs":            [ AccountLeaf, ... ],                    GET /tech/leafs, and the three below when they are absent
//   "LeafsAccounts":    [ AccountLeaf, ... ],                    GET /tech/leafs/accounts
//   "LeafsVaults":      [ AccountLeaf, ... ],                    GET /tech/leafs/vaults
//   "LeafsAll":         [ AccountLeaf, ... ],                    GET /tech/leafs/all
//   "Vaults":           [ Vault, ... ],                          GET /tech/vault/listall
//   "VaultPasswords":   [ VaultPassword, ... ],                  GET /tech/vault/allclientcredentials, /{VaultId}/{VaultPasswordId}
//   "VaultPasswordHistory": { "<VaultPasswordId>": [ VaultPasswordArchive, ... ] },
//                                                                GET /tech/vaultpassword/history/{id}
//   "VaultShareRequests":        [ VaultShareRequest, ... ],     GET /tech/vault/sharerequests
//   "VaultShareRequestMessages": [ VaultShareRequestMessage, ... ], GET /tech/vault/sharerequestmessages
//   "LoginRequests":    [ AccountInfoRequest, ... ],             GET /login/account/info/requests (pending)
//   "ElevateRequests":  [ ElevateRequest, ... ]                  GET /elevate/request/list/pending (pending)
// }
//
// Managed accounts, leafs, vaults, vault credentials and requests are the same for every caller.
// Tech passwords, tech info and vault keys shared to a tech are kept per tech, keyed
// by the TechPublicKey header (or the body's PublicKey / TechPublicKey), as the clients key them.

using System.Text.Json;
using System.Text.Json.Nodes;

namespace CentralHostStub
{
    public sealed class StandInStore
    {
        public static readonly JsonNodeOptions NodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
        public static readonly JsonDocumentOptions DocumentOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        /// <summary>
        /// Every read and change of the store is made under this lock.
        /// </summary>
        public readonly object Gate = new object();

        // Supplied by the seed (other machines, managers).
        public JsonObject Options = new JsonObject(NodeOptions);
        public bool AllowMFAReset;
        public JsonObject Releases = new JsonObject(NodeOptions);
        public JsonObject Images = new JsonObject(NodeOptions);
        public JsonArray AccountInfo = new JsonArray(NodeOptions);
        public Dictionary<int, JsonArray> AccountInfoHistory = new Dictionary<int, JsonArray>();
        public Dictionary<string, JsonArray> Leafs = new Dictionary<string, JsonArray>(StringComparer.OrdinalIgnoreCase);
        public JsonArray Vaults = new JsonArray(NodeOptions);
        public JsonArray VaultPasswords = new JsonArray(NodeOptions);
        public Dictionary<int, JsonArray> VaultPasswordHistory = new Dictionary<int, JsonArray>();
        public JsonArray VaultShareRequests = new JsonArray(NodeOptions);
        public JsonArray VaultShareRequestMessages = new JsonArray(NodeOptions);
        public JsonArray LoginRequests = new JsonArray(NodeOptions);
        public JsonArray ElevateRequests = new JsonArray(NodeOptions);

        // Sent by the clients.
        public Dictionary<string, JsonObject> Techs = new Dictionary<string, JsonObject>();
        public Dictionary<int, JsonObject> TechKeyHoldings = new Dictionary<int, JsonObject>();
        public Dictionary<string, JsonArray> TechPasswords = new Dictionary<string, JsonArray>();
        public Dictionary<int, JsonArray> TechPasswordHistory = new Dictionary<int, JsonArray>();
        public JsonArray VaultShareKeys = new JsonArray(NodeOptions);
        public Dictionary<string, JsonObject> MobileShareResponses = new Dictionary<string, JsonObject>();
        public Dictionary<string, JsonObject> OneTimeShares = new Dictionary<string, JsonObject>();
        public JsonArray Usage = new JsonArray(NodeOptions);
        public JsonArray JitRequests = new JsonArray(NodeOptions);
        public JsonArray HideRequests = new JsonArray(NodeOptions);
        public JsonArray SecondFactorUpdates = new JsonArray(NodeOptions);
        public JsonArray ForcePasswordRotations = new JsonArray(NodeOptions);
        public JsonArray LoginAnswers = new JsonArray(NodeOptions);
        public JsonArray ElevateAnswers = new JsonArray(NodeOptions);
        // Live-refresh sockets that have registered, each with its last send.
        public Dictionary<System.Net.WebSockets.WebSocket, Task> Sockets = new Dictionary<System.Net.WebSockets.WebSocket, Task>();

        int lastId;

        /// <summary>
        /// Ids handed out for new tech passwords, vault credentials, techs and holdings; above every
        /// id in the seed.
        /// </summary>
        public int NextId() => ++lastId;

        public static StandInStore FromSeed(string? seedJson)
        {
            var store = new StandInStore();
            if (string.IsNullOrWhiteSpace(seedJson))
            {
                return store;
            }

            var seed = JsonNode.Parse(seedJson, NodeOptions, DocumentOptions) as JsonObject
                ?? throw new InvalidDataException("The seed must be one JSON object.");

            store.Options = TakeObject(seed, "Options") ?? store.Options;
            store.AllowMFAReset = seed["AllowMFAReset"] is JsonValue mfa && mfa.TryGetValue(out bool allow) && allow;
            store.Releases = TakeObject(seed, "Releases") ?? store.Releases;
            store.Images = TakeObject(seed, "Images") ?? store.Images;
            store.AccountInfo = TakeArray(seed, "AccountInfo") ?? store.AccountInfo;
            store.AccountInfoHistory = TakeById(seed, "AccountInfoHistory");
            foreach (var (name, route) in new[] { ("Leafs", ""), ("LeafsAccounts", "accounts"), ("LeafsVaults", "vaults"), ("LeafsAll", "all") })
            {
                var leafs = TakeArray(seed, name);
                if (leafs != null) store.Leafs[route] = leafs;
            }
            store.Vaults = TakeArray(seed, "Vaults") ?? store.Vaults;
            store.VaultPasswords = TakeArray(seed, "VaultPasswords") ?? store.VaultPasswords;
            store.VaultPasswordHistory = TakeById(seed, "VaultPasswordHistory");
            store.VaultShareRequests = TakeArray(seed, "VaultShareRequests") ?? store.VaultShareRequests;
            store.VaultShareRequestMessages = TakeArray(seed, "VaultShareRequestMessages") ?? store.VaultShareRequestMessages;
            store.LoginRequests = TakeArray(seed, "LoginRequests") ?? store.LoginRequests;
            store.ElevateRequests = TakeArray(seed, "ElevateRequests") ?? store.ElevateRequests;

            foreach (var vp in store.VaultPasswords)
            {
                store.lastId = Math.Max(store.lastId, Int(vp, "VaultPasswordId"));
            }
            return store;
        }

        static JsonObject? TakeObject(JsonObject seed, string name)
        {
            var node = seed[name];
            if (node == null) return null;
            seed.Remove(name);
            return node as JsonObject ?? throw new InvalidDataException($"Seed member '{name}' must be a JSON object.");
        }

        static JsonArray? TakeArray(JsonObject seed, string name)
        {
            var node = seed[name];
            if (node == null) return null;
            seed.Remove(name);
            return node as JsonArray ?? throw new InvalidDataException($"Seed member '{name}' must be a JSON array.");
        }

        static Dictionary<int, JsonArray> TakeById(JsonObject seed, string name)
        {
            var byId = new Dictionary<int, JsonArray>();
            var obj = TakeObject(seed, name);
            if (obj == null) return byId;
            foreach (var (key, value) in obj.ToList())
            {
                if (!int.TryParse(key, out int id)) throw new InvalidDataException($"Seed member '{name}' has the key '{key}', which is not an integer id.");
                obj.Remove(key);
                byId[id] = value as JsonArray ?? throw new InvalidDataException($"Seed member '{name}.{key}' must be a JSON array.");
            }
            return byId;
        }

        /// <summary>
        /// The integer member of an object, 0 when it is absent or not a number.
        /// </summary>
        public static int Int(JsonNode? node, string name)
        {
            return node?[name] is JsonValue v && v.TryGetValue(out int i) ? i : 0;
        }

        /// <summary>
        /// The string member of an object, "" when it is absent or not a string.
        /// </summary>
        public static string Str(JsonNode? node, string name)
        {
            return node?[name] is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
        }

        /// <summary>
        /// The host clock as the clients read host times: UTC, without a zone.
        /// </summary>
        public static JsonNode Now() => JsonValue.Create(DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified));

    }
}
