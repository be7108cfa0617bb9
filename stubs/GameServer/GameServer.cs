// Stand-in for the game's web API server (https://api.cardgame.example/api/... and
// https://api.game-backend.example/api/...), run in process with no network: the UnityWebRequest
// stand-in hands each request to GameServer.Current.Handle. State (profiles, invite codes,
// collections, decks, login times) lives in memory, seeded from seed.json; users are identified by
// the Firebase Auth stand-in's tokens ("Authorization: Bearer <token>").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServerStub
{
    public class WebResponse
    {
        public long code;
        public string text;
    }

    public class GameServer
    {
        private const int DeckSize = 60;
        private const int MaxSameName = 4;
        private static readonly Regex DeckNamePattern = new Regex(@"^[a-zA-Z0-9 \-]{1,64}$");

        // Registered by the host; null means the server is unreachable.
        public static GameServer Current;

        public string MinVersion;

        private class Deck
        {
            public int Id;
            public string Name;
            public List<KeyValuePair<string, int>> Cards = new List<KeyValuePair<string, int>>();
            public bool Active;
        }

        private class UserState
        {
            public string DisplayName;
            public List<KeyValuePair<string, int>> Collection = new List<KeyValuePair<string, int>>();
            public List<Deck> Decks = new List<Deck>();
            public DateTime? LastLogin;
            public DateTime? LastHeartbeat;
        }

        private class UserEndpoint
        {
            public bool Post;
            public bool JsonBody;
            public Func<string, JObject, Dictionary<string, string>, WebResponse> Run;
        }

        private readonly Dictionary<string, UserEndpoint> userEndpoints;
        private readonly object sync = new object();
        private readonly JArray cards;
        private readonly Dictionary<string, JObject> cardsById = new Dictionary<string, JObject>();
        private readonly List<string> inviteCodes = new List<string>();
        private readonly HashSet<string> usedInviteCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<string, int>> newUserCollection = new List<KeyValuePair<string, int>>();
        private readonly Dictionary<string, UserState> users = new Dictionary<string, UserState>();
        private int nextDeckId = 1;

        private GameServer(JObject seed)
        {
            MinVersion = (string)seed["minVersion"] ?? "0.0.0";
            cards = seed["cards"] as JArray ?? new JArray();
            foreach (JObject card in cards.OfType<JObject>())
            {
                string id = (string)card["id"];
                if (id != null && !cardsById.ContainsKey(id)) cardsById.Add(id, card);
            }
            foreach (JToken code in seed["inviteCodes"] as JArray ?? new JArray())
            {
                inviteCodes.Add((string)code);
            }
            foreach (JObject item in (seed["newUserCollection"] as JArray ?? new JArray()).OfType<JObject>())
            {
                newUserCollection.Add(new KeyValuePair<string, int>((string)item["card_id"], (int)item["quantity"]));
            }

            // Endpoints that need a signed-in user: method, JSON body or not, handler.
            userEndpoints = new Dictionary<string, UserEndpoint>
            {
                ["logged-in"] = new UserEndpoint { Post = true, Run = (uid, req, q) => Touch(uid, true) },
                ["heartbeat"] = new UserEndpoint { Post = true, Run = (uid, req, q) => Touch(uid, false) },
                ["check-name"] = new UserEndpoint { Run = (uid, req, q) => CheckName(uid, q) },
                ["get-profile"] = new UserEndpoint { Run = (uid, req, q) => GetProfile(uid) },
                ["get-collection"] = new UserEndpoint { Run = (uid, req, q) => GetCollection(uid) },
                ["get-decks"] = new UserEndpoint { Run = (uid, req, q) => GetDecks(uid) },
                ["save-user"] = new UserEndpoint { Post = true, JsonBody = true, Run = (uid, req, q) => SaveUser(uid, req) },
                ["save-deck"] = new UserEndpoint { Post = true, JsonBody = true, Run = (uid, req, q) => SaveDeck(uid, req) },
                ["equip-deck"] = new UserEndpoint { Post = true, JsonBody = true, Run = (uid, req, q) => EquipDeck(uid, req) },
                ["delete-deck"] = new UserEndpoint { Post = true, JsonBody = true, Run = (uid, req, q) => DeleteDeck(uid, req) }
            };
        }

        // A server with a fresh state read from a seed file (default: seed.json beside the Stubs assembly).
        public static GameServer FromSeed(string path = null)
        {
            if (path == null) path = Path.Combine(AppContext.BaseDirectory, "seed.json");
            if (!File.Exists(path)) throw new FileNotFoundException("Game server seed file not found: " + path, path);
            return new GameServer(JObject.Parse(File.ReadAllText(path)));
        }

        public DateTime? LastLogin(string uid)
        {
            lock (sync)
            {
                return uid != null && users.TryGetValue(uid, out UserState user) ? user.LastLogin : null;
            }
        }

        public DateTime? LastHeartbeat(string uid)
        {
            lock (sync)
            {
                return uid != null && users.TryGetValue(uid, out UserState user) ? user.LastHeartbeat : null;
            }
        }

        // --- REQUEST ENTRY POINT ---
        public WebResponse Handle(string method, string url, IReadOnlyDictionary<string, string> headers, string body)
        {
            string endpoint = ParseEndpoint(url ?? "", out Dictionary<string, string> query);
            bool isPost = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);

            lock (sync)
            {
                switch (endpoint)
                {
                    case "get-all-cards": return isPost ? NotAllowed() : Ok(cards);
                    case "get-min-version": return isPost ? NotAllowed() : Ok(new JObject { ["success"] = true, ["minVersion"] = MinVersion });
                    case "check-invite": return isPost ? NotAllowed() : CheckInvite(query);
                }

                if (!userEndpoints.TryGetValue(endpoint, out UserEndpoint handler))
                {
                    return Fail(404, "Unknown endpoint: " + endpoint);
                }
                if (handler.Post != isPost) return NotAllowed();

                string uid = ResolveBearer(headers);
                if (uid == null) return Fail(401, "Missing or invalid authorization token.");

                JObject request = null;
                if (handler.JsonBody)
                {
                    try
                    {
                        request = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                    }
                    catch (JsonException)
                    {
                        return Fail(400, "Request body is not valid JSON.");
                    }
                    // The deck id may also come in the query string.
                    if (request["deckId"] == null && query.TryGetValue("deckId", out string queryDeckId)) request["deckId"] = queryDeckId;
                }
                return handler.Run(uid, request, query);
            }
        }

        // --- PUBLIC ENDPOINTS ---
        private WebResponse CheckInvite(Dictionary<string, string> query)
        {
            query.TryGetValue("code", out string code);
            string error = InviteCodeError(code);
            return Ok(new JObject { ["valid"] = error == null, ["error"] = error });
        }

        private string InviteCodeError(string code)
        {
            code = code?.Trim();
            if (string.IsNullOrEmpty(code)) return "No invite code given.";
            if (!inviteCodes.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase))) return "Invite code not found.";
            if (usedInviteCodes.Contains(code)) return "Invite code has already been used.";
            return null;
        }

        // --- USER ENDPOINTS ---
        private WebResponse Touch(string uid, bool login)
        {
            UserState user = GetUser(uid);
            DateTime now = DateTime.UtcNow;
            if (login) user.LastLogin = now;
            else user.LastHeartbeat = now;
            return Ok(new JObject { ["success"] = true, [login ? "lastLogin" : "lastHeartbeat"] = now.ToString("o") });
        }

        private WebResponse CheckName(string uid, Dictionary<string, string> query)
        {
            query.TryGetValue("name", out string name);
            name = name?.Trim();
            if (string.IsNullOrEmpty(name)) return Fail(400, "No name given.");
            return Ok(new JObject { ["available"] = !NameTaken(name, uid) });
        }

        private bool NameTaken(string name, string exceptUid)
        {
            return users.Any(u => u.Key != exceptUid && u.Value.DisplayName != null
                && string.Equals(u.Value.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        private WebResponse SaveUser(string uid, JObject request)
        {
            string bodyUid = (string)request["firebaseUid"];
            string name = ((string)request["displayName"])?.Trim();
            string code = ((string)request["inviteCode"])?.Trim();

            if (bodyUid != uid) return Fail(403, "The user id does not match the signed-in user.");
            if (string.IsNullOrEmpty(name)) return Fail(400, "A display name is required.");
            if (NameTaken(name, uid)) return Fail(409, "That display name is already taken.");

            UserState user = GetUser(uid);
            if (user.DisplayName != null) return Fail(409, "This account already has a profile.");
            if (!string.IsNullOrEmpty(code))
            {
                string codeError = InviteCodeError(code);
                if (codeError != null) return Fail(400, codeError);
                usedInviteCodes.Add(code);
            }

            user.DisplayName = name;
            user.Collection = new List<KeyValuePair<string, int>>(newUserCollection);
            return Ok(new JObject { ["success"] = true });
        }

        private WebResponse GetProfile(string uid)
        {
            UserState user = GetUser(uid);
            if (user.DisplayName == null) return Fail(404, "No profile for this user.");
            return Ok(new JObject { ["success"] = true, ["profile"] = new JObject { ["display_name"] = user.DisplayName } });
        }

        private WebResponse GetCollection(string uid)
        {
            JArray items = new JArray();
            foreach (KeyValuePair<string, int> item in GetUser(uid).Collection)
            {
                items.Add(new JObject { ["card_id"] = item.Key, ["quantity"] = item.Value });
            }
            return Ok(new JObject { ["success"] = true, ["collection"] = items });
        }

        private WebResponse GetDecks(string uid)
        {
            JArray decks = new JArray();
            foreach (Deck deck in GetUser(uid).Decks)
            {
                JObject list = new JObject();
                foreach (KeyValuePair<string, int> entry in deck.Cards) list[entry.Key] = entry.Value;

                // Field order matters: DeckManager and GameController read decks with a regular expression.
                decks.Add(new JObject
                {
                    ["deck_id"] = deck.Id,
                    ["deck_name"] = deck.Name,
                    ["deck_list"] = list,
                    ["is_active_deck"] = deck.Active ? 1 : 0
                });
            }
            return Ok(new JObject { ["success"] = true, ["decks"] = decks });
        }

        private WebResponse SaveDeck(string uid, JObject request)
        {
            UserState user = GetUser(uid);
            if (!TryInt(request["deckId"], out int deckId)) return Fail(400, "A deckId is required (-1 for a new deck).");

            Deck existing = null;
            if (deckId != -1)
            {
                existing = user.Decks.FirstOrDefault(d => d.Id == deckId);
                if (existing == null) return Fail(404, "Deck not found.");
            }

            string name = (string)request["deckName"];
            if (string.IsNullOrWhiteSpace(name)) return Fail(400, "The deck name cannot be empty.");
            if (!DeckNamePattern.IsMatch(name)) return Fail(400, "The deck name must be 1-64 letters, numbers, spaces or hyphens.");
            if (user.Decks.Any(d => d != existing && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return Fail(400, "You already have a deck named '" + name + "'.");
            }

            JObject deckList = request["deckList"] as JObject;
            if (deckList == null) return Fail(400, "A deckList object is required.");
            List<KeyValuePair<string, int>> entries = new List<KeyValuePair<string, int>>();
            foreach (JProperty entry in deckList.Properties())
            {
                if (!cardsById.ContainsKey(entry.Name)) return Fail(400, "Unknown card: " + entry.Name + ".");
                if (!TryInt(entry.Value, out int quantity) || quantity < 0) return Fail(400, "Invalid quantity for " + entry.Name + ".");
                if (quantity > 0) entries.Add(new KeyValuePair<string, int>(entry.Name, quantity));
            }

            int total = entries.Sum(e => e.Value);
            if (total != DeckSize) return Fail(400, $"A deck must contain exactly {DeckSize} cards (this one has {total}).");

            foreach (KeyValuePair<string, int> entry in entries)
            {
                int owned = user.Collection.Where(c => c.Key == entry.Key).Sum(c => c.Value);
                if (entry.Value > owned) return Fail(400, $"You own {owned} of {entry.Key} but the deck has {entry.Value}.");
            }

            var byName = entries.Where(e => (string)cardsById[e.Key]["type"] != "Flux")
                .GroupBy(e => (string)cardsById[e.Key]["name"] ?? e.Key);
            foreach (var group in byName)
            {
                int count = group.Sum(e => e.Value);
                if (count > MaxSameName) return Fail(400, $"At most {MaxSameName} cards named '{group.Key}' are allowed (the deck has {count}).");
            }

            if (!entries.Any(e => IsOriginPico(cardsById[e.Key]))) return Fail(400, "A deck must contain at least 1 Origin Pico.");

            string message;
            if (existing == null)
            {
                existing = new Deck { Id = nextDeckId++, Active = user.Decks.Count == 0 };
                user.Decks.Add(existing);
                message = "Deck '" + name + "' created.";
            }
            else
            {
                message = "Deck '" + name + "' updated.";
            }
            existing.Name = name;
            existing.Cards = entries;
            return Ok(new JObject { ["success"] = true, ["deckId"] = existing.Id, ["message"] = message });
        }

        private WebResponse EquipDeck(string uid, JObject request)
        {
            UserState user = GetUser(uid);
            if (!TryInt(request["deckId"], out int deckId)) return Fail(400, "A deckId is required.");
            Deck deck = user.Decks.FirstOrDefault(d => d.Id == deckId);
            if (deck == null) return Fail(404, "Deck not found.");

            foreach (Deck d in user.Decks) d.Active = d == deck;
            return Ok(new JObject { ["success"] = true, ["deckId"] = deck.Id, ["message"] = "Deck '" + deck.Name + "' equipped." });
        }

        private WebResponse DeleteDeck(string uid, JObject request)
        {
            UserState user = GetUser(uid);
            if (!TryInt(request["deckId"], out int deckId)) return Fail(400, "A deckId is required.");
            Deck deck = user.Decks.FirstOrDefault(d => d.Id == deckId);
            if (deck == null) return Fail(404, "Deck not found.");
            if (deck.Active) return Fail(400, "The equipped deck cannot be deleted.");

            user.Decks.Remove(deck);
            return Ok(new JObject { ["success"] = true, ["deckId"] = deck.Id, ["message"] = "Deck '" + deck.Name + "' deleted." });
        }

        // --- HELPERS ---
        private UserState GetUser(string uid)
        {
            if (!users.TryGetValue(uid, out UserState user))
            {
                user = new UserState();
                users.Add(uid, user);
            }
            return user;
        }

        private static bool IsOriginPico(JObject card)
        {
            string stage = (string)card["stage"];
            return (string)card["type"] == "Pico" && (string.IsNullOrEmpty(stage) || stage.ToLowerInvariant() == "origin");
        }

        private static bool TryInt(JToken token, out int value)
        {
            value = 0;
            if (token == null || token.Type == JTokenType.Null) return false;
            if (token.Type == JTokenType.Integer)
            {
                value = (int)token;
                return true;
            }
            return token.Type == JTokenType.String && int.TryParse((string)token, out value);
        }

        private static string ResolveBearer(IReadOnlyDictionary<string, string> headers)
        {
            if (headers == null) return null;
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (!string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase) || header.Value == null) continue;
                string value = header.Value.Trim();
                if (!value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
                return Firebase.Auth.FirebaseAuth.ResolveToken(value.Substring(7).Trim());
            }
            return null;
        }

        // The path segment after "/api/", whatever the host; the query string, URL-decoded.
        private static string ParseEndpoint(string url, out Dictionary<string, string> query)
        {
            query = new Dictionary<string, string>();
            int q = url.IndexOf('?');
            string path = q >= 0 ? url.Substring(0, q) : url;
            if (q >= 0)
            {
                foreach (string pair in url.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    string key = Decode(eq >= 0 ? pair.Substring(0, eq) : pair);
                    query[key] = eq >= 0 ? Decode(pair.Substring(eq + 1)) : "";
                }
            }

            int api = path.IndexOf("/api/", StringComparison.Ordinal);
            if (api < 0) return "";
            return path.Substring(api + 5).Split('/', '#')[0];
        }

        private static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private static WebResponse Ok(JToken json)
        {
            return new WebResponse { code = 200, text = json.ToString(Formatting.None) };
        }

        private static WebResponse Fail(long code, string error)
        {
            return new WebResponse { code = code, text = new JObject { ["success"] = false, ["error"] = error }.ToString(Formatting.None) };
        }

        private static WebResponse NotAllowed()
        {
            return Fail(405, "Method not allowed.");
        }
    }
}
