// A plain stand-in for the central host, a server that manages other machines and is not in the
// repository. It answers the REST endpoints the clients call and the desktop's live-refresh socket
// (ws/techidclient), keeps in memory what they send and gives it back; what other machines would
// supply comes from the seed (StandInStore.cs). It signs nothing and checks no signatures.

using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CentralHostStub
{
    public static class CentralHostStandIn
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        /// <summary>
        /// Builds the stand-in from command-line arguments (--urls, --seed &lt;file&gt;). A seed handed
        /// in as text wins over --seed. Without --urls it listens on 127.0.0.1:5080.
        /// </summary>
        public static WebApplication Build(string[] args, string? seedJson = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls(DefaultUrl);
            }
            string? seedFile = builder.Configuration["seed"];
            if (seedJson == null && !string.IsNullOrEmpty(seedFile))
            {
                seedJson = File.ReadAllText(seedFile);
            }

            var store = StandInStore.FromSeed(seedJson);
            builder.Services.AddSingleton(store);
            var app = builder.Build();

            app.Use(async (context, next) =>
            {
                await next();
                Console.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
            });
            app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Central host stand-in listening on " + string.Join(", ", app.Urls)));
            app.UseWebSockets();

            Map(app, store);
            return app;
        }

        /// <summary>
        /// Builds and starts the stand-in on url (port 0 picks a free port); app.Urls then holds
        /// the address it listens on.
        /// </summary>
        public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0", string? seedJson = null)
        {
            var app = Build(new[] { "--urls", url }, seedJson);
            await app.StartAsync();
            return app;
        }

        public static WebApplication Start(string url = "http://127.0.0.1:0", string? seedJson = null) => StartAsync(url, seedJson).GetAwaiter().GetResult();

        static void Map(WebApplication app, StandInStore store)
        {
            var oneTimeShareKey = RSA.Create(2048);

            // --- management, unsigned ---
            app.MapGet("/management/host/clientguid", (HttpRequest r) => Results.Text($"{r.Scheme}://{r.Host}{r.PathBase}/", "text/plain"));
            app.MapGet("/management/time", () => Results.Text(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), "text/plain"));

            // --- live refresh: a client that has sent {"type":"register",...} is sent the refresh messages ---
            app.Map("/ws/techidclient", async (HttpContext context) =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                // Ended by the client or by the stand-in stopping (which would otherwise wait for the socket).
                using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
                var buffer = new byte[65536];
                try
                {
                    while (true)
                    {
                        var message = await socket.ReceiveAsync(buffer.AsMemory(), ended.Token);
                        if (message.MessageType == WebSocketMessageType.Close) break;
                        if (StandInStore.Str(JsonNode.Parse(buffer.AsSpan(0, message.Count)), "type") == "register")
                        {
                            lock (store.Gate) store.Sockets.TryAdd(socket, Task.CompletedTask);
                        }
                    }
                }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.Text.Json.JsonException) { }
                finally
                {
                    lock (store.Gate) store.Sockets.Remove(socket);
                }
            });

            app.MapGet("/tech/options/all", () => Locked(store, () => Json(store.Options)));
            app.MapGet("/release/{product}/{platform}/{stability}", (string product, string platform, string stability) =>
                Locked(store, () => Json(store.Releases[$"{product}/{platform}/{stability}"] ?? new JsonObject())));
            app.MapGet("/tech/image/{**path}", (string path) => Locked(store, () =>
            {
                string b64 = StandInStore.Str(store.Images, path);
                return b64 == "" ? Results.NotFound() : Results.Bytes(Convert.FromBase64String(b64), "application/octet-stream");
            }));

            // --- tech registration ---
            app.MapPut("/tech/info", async (HttpRequest r) =>
            {
                var tech = await Body(r);
                if (tech == null) return BadBody();
                return Locked(store, () => Ok(RegisterTech(store, tech)));
            });
            app.MapPut("/tech/info2/holding", async (HttpRequest r) =>
            {
                var tech = await Body(r);
                if (tech == null) return BadBody();
                string challenge = Guid.NewGuid().ToString("N").Substring(0, 20);
                string encrypted;
                try
                {
                    encrypted = EncryptForKey(StandInStore.Str(tech, "PublicKey"), challenge);
                }
                catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
                {
                    return Fail("The Tech has no usable PublicKey: " + e.Message, StatusCodes.Status400BadRequest);
                }
                return Locked(store, () =>
                {
                    int id = store.NextId();
                    store.TechKeyHoldings[id] = new JsonObject { ["Tech"] = tech, ["Challenge"] = challenge };
                    return Json(new JsonObject { ["TechKeyHoldingId"] = id, ["EncryptedTechChallenge"] = encrypted });
                });
            });
            app.MapPut("/tech/info2", async (HttpRequest r) =>
            {
                var answer = await Body(r);
                if (answer == null) return BadBody();
                return Locked(store, () =>
                {
                    int id = StandInStore.Int(answer, "TechKeyHoldingId");
                    if (!store.TechKeyHoldings.TryGetValue(id, out var holding)) return Fail($"Unknown TechKeyHoldingId ({id}).");
                    if (StandInStore.Str(answer, "TechChallenge") != StandInStore.Str(holding, "Challenge")) return Fail("The challenge answer does not match.");
                    store.TechKeyHoldings.Remove(id);
                    var tech = holding["Tech"]!.AsObject();
                    holding.Remove("Tech");
                    return Ok(RegisterTech(store, tech));
                });
            });

            // --- tech passwords, per tech (TechPublicKey header) ---
            app.MapGet("/tech/techpassword", (HttpRequest r) => Locked(store, () => Json(TechPasswords(store, r))));
            app.MapGet("/tech/techpassword/{id:int}", (HttpRequest r, int id) => Locked(store, () => JsonOr404(FindBy(TechPasswords(store, r), "TechPasswordId", id))));
            app.MapPut("/tech/techpassword/{id:int}", async (HttpRequest r, int id) =>
            {
                var tp = await Body(r);
                if (tp == null) return BadBody();
                return Locked(store, () =>
                {
                    var list = TechPasswords(store, r);
                    if (id == 0)
                    {
                        id = store.NextId();
                        tp["TechPasswordId"] = id;
                        NewGuidIfEmpty(tp, "TechPasswordGuid");
                        list.Add(tp);
                        return Ok(id);
                    }
                    var old = FindBy(list, "TechPasswordId", id);
                    if (old == null) return Fail($"Unknown TechPasswordId ({id}).");
                    Archive(store.TechPasswordHistory, id, old);
                    tp["TechPasswordId"] = id;
                    list[list.IndexOf(old)] = tp;
                    return Ok(id);
                });
            });
            app.MapPut("/tech/techpassword/delete/{id:int}", async (HttpRequest r, int id) =>
            {
                await Body(r);
                return Locked(store, () =>
                {
                    var list = TechPasswords(store, r);
                    var old = FindBy(list, "TechPasswordId", id);
                    if (old == null) return Fail($"Unknown TechPasswordId ({id}).");
                    list.Remove(old);
                    return Ok(id);
                });
            });
            app.MapGet("/tech/techpassword/history/{id:int}", (int id) => Locked(store, () => Json(History(store.TechPasswordHistory, id))));

            // --- usage reports ---
            app.MapPut("/tech/account/{id:int}/used/{how}", (HttpRequest r, int id, string how) => Locked(store, () => RecordUsage(store, r, "Managed", id, how)));
            app.MapPut("/tech/techpassword/{id:int}/used/{how}", (HttpRequest r, int id, string how) => Locked(store, () => RecordUsage(store, r, "User", id, how)));
            app.MapPut("/tech/vault/{id:int}/used/{how}", (HttpRequest r, int id, string how) => Locked(store, () => RecordUsage(store, r, "Vault", id, how)));

            // --- managed accounts (seeded) and what the tech asks of them ---
            app.MapGet("/tech/account_info/list", () => Locked(store, () => Json(store.AccountInfo)));
            app.MapGet("/tech/account_info/{domainId:int}", (int domainId) => Locked(store, () => Json(new JsonArray(Accounts(store, domainId).Select(a => a.DeepClone()).ToArray()))));
            app.MapGet("/tech/account_info/history/{domainId:int}", (int domainId) => Locked(store, () => Json(History(store.AccountInfoHistory, domainId))));
            app.MapGet("/tech/account_info/history/{domainId:int}/{start:int}/{end:int}", (int domainId, int start, int end) => Locked(store, () =>
            {
                var from = DateTime.UtcNow.AddDays(-Math.Max(start, end));
                var to = DateTime.UtcNow.AddDays(-Math.Min(start, end));
                var rows = History(store.AccountInfoHistory, domainId).Where(a => !(a?["ArchivedDateTime"] is JsonValue v && v.TryGetValue(out DateTime t)) || (t >= from && t <= to));
                return Json(new JsonArray(rows.Select(a => a!.DeepClone()).ToArray()));
            }));
            app.MapPut("/tech/account_info/secondfactor", async (HttpRequest r) =>
            {
                var body = await Body(r);
                if (body == null) return BadBody();
                return Locked(store, () => ChangeAccounts(store, StandInStore.Int(body, "DomainId"), store.SecondFactorUpdates, body, a =>
                {
                    Archive(store.AccountInfoHistory, StandInStore.Int(a, "DomainId"), a);
                    a["EncryptedSecondFactor"] = StandInStore.Str(body, "EncryptedSecondFactor");
                    a["CreatedDateTime"] = body["CreatedDateTime"]?.DeepClone();
                }, refresh: true));
            });
            app.MapPut("/tech/account/jitrequest/{domainId:int}", async (HttpRequest r, int domainId) =>
            {
                var body = await Body(r);
                if (body == null) return BadBody();
                return Locked(store, () => ChangeAccounts(store, domainId, store.JitRequests, body, a => a["Status"] = StandInStore.Str(body, "Status"), refresh: true));
            });
            app.MapPut("/tech/account/{domainId:int}/ishidden", async (HttpRequest r, int domainId) =>
            {
                var body = await Body(r);
                if (body == null) return BadBody();
                return Locked(store, () => ChangeAccounts(store, domainId, store.HideRequests, body, a => a["IsHidden"] = StandInStore.Int(body, "int_data") != 0, refresh: true));
            });
            app.MapGet("/tech/forcepasswordrotation/{domainId:int}", (HttpRequest r, int domainId) => Locked(store, () =>
                ChangeAccounts(store, domainId, store.ForcePasswordRotations, new JsonObject { ["DomainId"] = domainId, ["TechPublicKey"] = TechKey(r), ["CreatedDateTime"] = StandInStore.Now() }, a => a["ForcePasswordRotationRequest"] = true)));

            // --- leafs (seeded) ---
            foreach (string kind in new[] { "", "accounts", "vaults", "all" })
            {
                app.MapGet(kind == "" ? "/tech/leafs" : "/tech/leafs/" + kind, () => Locked(store, () =>
                    Json(store.Leafs.TryGetValue(kind, out var l) ? l : store.Leafs.TryGetValue("", out var all) ? all : new JsonArray())));
            }

            // --- vaults (seeded) and vault credentials ---
            app.MapGet("/tech/vault/listall", (HttpRequest r) => Locked(store, () =>
            {
                string key = TechKey(r);
                var vaults = new JsonArray();
                foreach (var v in store.Vaults)
                {
                    var copy = v!.DeepClone().AsObject();
                    var shared = store.VaultShareKeys.LastOrDefault(k => StandInStore.Int(k, "VaultId") == StandInStore.Int(v, "VaultId") && StandInStore.Str(k, "TechPublicKey") == key);
                    if (shared != null) copy["EncryptedPrivateKey"] = StandInStore.Str(shared, "EncryptedVaultKey");
                    vaults.Add(copy);
                }
                return Json(vaults);
            }));
            app.MapGet("/tech/vault/allclientcredentials", () => Locked(store, () => Json(store.VaultPasswords)));
            app.MapGet("/tech/vault/{vaultId:int}/{vaultPasswordId:int}", (int vaultId, int vaultPasswordId) => Locked(store, () =>
            {
                var vp = FindBy(store.VaultPasswords, "VaultPasswordId", vaultPasswordId);
                return JsonOr404(vp != null && StandInStore.Int(vp, "VaultId") == vaultId ? vp : null);
            }));
            app.MapPut("/tech/vault/{vaultId:int}/{vaultPasswordId:int}", async (HttpRequest r, int vaultId, int vaultPasswordId) =>
            {
                var vp = await Body(r);
                if (vp == null) return BadBody();
                return Locked(store, () =>
                {
                    var vault = FindBy(store.Vaults, "VaultId", vaultId);
                    if (vault == null) return Fail($"Unknown VaultId ({vaultId}).");
                    vp["VaultId"] = vaultId;
                    vp["VaultName"] = StandInStore.Str(vault, "Name");
                    vp["VaultGuid"] = vault["VaultGuid"]?.DeepClone() ?? Guid.Empty.ToString();
                    if (vaultPasswordId == 0)
                    {
                        vaultPasswordId = store.NextId();
                        vp["VaultPasswordId"] = vaultPasswordId;
                        NewGuidIfEmpty(vp, "VaultPasswordGuid");
                        store.VaultPasswords.Add(vp);
                        return Ok(vaultPasswordId);
                    }
                    var old = FindBy(store.VaultPasswords, "VaultPasswordId", vaultPasswordId);
                    if (old == null) return Fail($"Unknown VaultPasswordId ({vaultPasswordId}).");
                    var archived = Archive(store.VaultPasswordHistory, vaultPasswordId, old);
                    archived["AccountLeafPath"] = StandInStore.Str(old, "AccountLeaf");
                    vp["VaultPasswordId"] = vaultPasswordId;
                    // The edit sends no guid (all zeros): the stored one stays, with whatever else it does not send.
                    vp.Remove("VaultPasswordGuid");
                    foreach (var (name, value) in old.Where(f => !vp.ContainsKey(f.Key)))
                    {
                        vp[name] = value?.DeepClone();
                    }
                    store.VaultPasswords[store.VaultPasswords.IndexOf(old)] = vp;
                    return Ok(vaultPasswordId);
                });
            });
            app.MapGet("/tech/vaultpassword/history/{id:int}", (int id) => Locked(store, () => Json(History(store.VaultPasswordHistory, id))));
            app.MapGet("/tech/vault/sharerequests", () => Locked(store, () => Json(store.VaultShareRequests)));
            app.MapGet("/tech/vault/sharerequestmessages", () => Locked(store, () => Json(store.VaultShareRequestMessages)));
            app.MapDelete("/tech/vault/sharerequest/{id:int}", (int id) => Locked(store, () =>
            {
                var request = FindBy(store.VaultShareRequests, "VaultShareRequestId", id);
                var message = store.VaultShareRequestMessages.FirstOrDefault(m => StandInStore.Int(m?["Request"], "VaultShareRequestId") == id);
                if (request == null && message == null) return Fail($"Unknown VaultShareRequestId ({id}).");
                if (request != null) store.VaultShareRequests.Remove(request);
                if (message != null) store.VaultShareRequestMessages.Remove(message);
                return Ok(id);
            }));
            app.MapPut("/tech/vault/{vaultId:int}/tech", async (HttpRequest r, int vaultId) =>
            {
                var shareKey = await Body(r);
                if (shareKey == null) return BadBody();
                return Locked(store, () =>
                {
                    if (FindBy(store.Vaults, "VaultId", vaultId) == null) return Fail($"Unknown VaultId ({vaultId}).");
                    shareKey["VaultId"] = vaultId;
                    string forKey = StandInStore.Str(shareKey, "TechPublicKey");
                    foreach (var done in store.VaultShareRequests.Where(q => StandInStore.Int(q, "VaultId") == vaultId && StandInStore.Str(q, "ShareToTechPublicKey") == forKey).ToList())
                    {
                        store.VaultShareRequests.Remove(done);
                    }
                    store.VaultShareKeys.Add(shareKey);
                    return Ok(vaultId);
                });
            });

            // --- pairing a phone, one-time shares ---
            app.MapPut("/tech/mobileshareresponse", async (HttpRequest r) =>
            {
                var msr = await Body(r);
                if (msr == null) return BadBody();
                string name = Header(r, "MSRName");
                if (name == "") name = StandInStore.Str(msr, "Name");
                return Locked(store, () =>
                {
                    store.MobileShareResponses[name] = msr;
                    return Ok();
                });
            });
            app.MapGet("/tech/mobileshareresponse", (HttpRequest r) => Locked(store, () => JsonOr404(store.MobileShareResponses.GetValueOrDefault(Header(r, "MSRName")))));
            app.MapGet("/tech/onetimesharekey", () => Results.Text(oneTimeShareKey.ToXmlString(false), "text/plain"));
            app.MapPut("/tech/onetimeshare", async (HttpRequest r) =>
            {
                var share = await Body(r);
                if (share == null) return BadBody();
                string token = Guid.NewGuid().ToString("N");
                return Locked(store, () =>
                {
                    store.OneTimeShares[token] = new JsonObject { ["TechPublicKey"] = TechKey(r), ["CreatedDateTime"] = StandInStore.Now(), ["Share"] = share };
                    return Ok(data: token);
                });
            });

            // --- MFA ---
            app.MapGet("/tech/mfareset", () => Locked(store, () => Ok(data: store.AllowMFAReset ? "true" : "false")));

            // --- login requests (seeded) and their answers ---
            app.MapGet("/login/account/info/requests", () => Locked(store, () => Json(store.LoginRequests)));
            app.MapPut("/login/account/info/response", async (HttpRequest r) =>
            {
                var answer = await Body(r);
                if (answer == null) return BadBody();
                return Locked(store, () =>
                {
                    string requestKey = StandInStore.Str(answer, "RequestPublicKey");
                    var pending = store.LoginRequests.FirstOrDefault(q => StandInStore.Str(q, "RequestPublicKey") == requestKey);
                    if (pending == null) return Fail("Unknown login request (no pending request has this RequestPublicKey).");
                    store.LoginRequests.Remove(pending);
                    store.LoginAnswers.Add(answer);
                    Refresh(store, "loginrequest", "");
                    return Ok();
                });
            });

            // --- elevate requests (seeded) and their status ---
            app.MapGet("/elevate/request/list/pending", () => Locked(store, () => Json(store.ElevateRequests)));
            app.MapPost("/elevate/request/status", async (HttpRequest r) =>
            {
                var answer = await Body(r);
                if (answer == null) return BadBody();
                return Locked(store, () =>
                {
                    int id = StandInStore.Int(answer, "ElevateRequestId");
                    var pending = FindBy(store.ElevateRequests, "ElevateRequestId", id);
                    if (pending == null) return Fail($"Unknown ElevateRequestId ({id}).");
                    store.ElevateRequests.Remove(pending);
                    store.ElevateAnswers.Add(answer);
                    Refresh(store, "elevaterequest", id.ToString());
                    return Ok(id);
                });
            });
        }

        static IResult Locked(StandInStore store, Func<IResult> action)
        {
            lock (store.Gate)
            {
                return action();
            }
        }

        static string Header(HttpRequest r, string name) => r.Headers[name].FirstOrDefault() ?? "";

        static string TechKey(HttpRequest r) => Header(r, "TechPublicKey");

        static async Task<JsonObject?> Body(HttpRequest r)
        {
            using var reader = new StreamReader(r.Body, Encoding.UTF8);
            string text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                return JsonNode.Parse(text, StandInStore.NodeOptions, StandInStore.DocumentOptions) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        static IResult Json(JsonNode? node) => Results.Text(node?.ToJsonString() ?? "null", "application/json", Encoding.UTF8);

        static IResult JsonOr404(JsonNode? node) => node == null ? Results.NotFound() : Json(node);

        static JsonObject SimpleReturn(bool success, string message, int id, string data) => new JsonObject
        {
            ["Success"] = success,
            ["Error"] = 0,
            ["Id"] = id,
            ["Status"] = success ? "Success" : "Fail",
            ["Message"] = message,
            ["Data"] = data,
        };

        static IResult Ok(int id = 0, string data = "") => Json(SimpleReturn(true, "Success", id, data));

        static IResult Fail(string message, int statusCode = StatusCodes.Status200OK) =>
            Results.Text(SimpleReturn(false, message, 0, "").ToJsonString(), "application/json", Encoding.UTF8, statusCode);

        static IResult BadBody() => Fail("A JSON object body is required.", StatusCodes.Status400BadRequest);

        static JsonObject? FindBy(JsonArray list, string idName, int id) => list.FirstOrDefault(o => StandInStore.Int(o, idName) == id) as JsonObject;

        static void NewGuidIfEmpty(JsonObject o, string name)
        {
            if (!(o[name] is JsonValue v && v.TryGetValue(out Guid g) && g != Guid.Empty))
            {
                o[name] = Guid.NewGuid();
            }
        }

        static JsonArray TechPasswords(StandInStore store, HttpRequest r)
        {
            string key = TechKey(r);
            if (!store.TechPasswords.TryGetValue(key, out var list))
            {
                store.TechPasswords[key] = list = new JsonArray(StandInStore.NodeOptions);
            }
            return list;
        }

        static int RegisterTech(StandInStore store, JsonObject tech)
        {
            string key = StandInStore.Str(tech, "PublicKey");
            int id = store.Techs.TryGetValue(key, out var known) ? StandInStore.Int(known, "TechId") : store.NextId();
            tech["TechId"] = id;
            tech["LastUpdated"] = StandInStore.Now();
            store.Techs[key] = tech;
            return id;
        }

        /// <summary>
        /// Records the previous version of a row under its id, with the time it was replaced.
        /// </summary>
        static JsonObject Archive(Dictionary<int, JsonArray> history, int id, JsonObject previous)
        {
            var archived = previous.DeepClone().AsObject();
            archived["ArchivedDateTime"] = StandInStore.Now();
            History(history, id).Add(archived);
            return archived;
        }

        static JsonArray History(Dictionary<int, JsonArray> history, int id)
        {
            if (!history.TryGetValue(id, out var list))
            {
                history[id] = list = new JsonArray(StandInStore.NodeOptions);
            }
            return list;
        }

        static List<JsonObject> Accounts(StandInStore store, int domainId) =>
            store.AccountInfo.OfType<JsonObject>().Where(a => StandInStore.Int(a, "DomainId") == domainId).ToList();

        /// <summary>
        /// Applies a tech's request to every seeded account row of the agent, and keeps the request.
        /// </summary>
        static IResult ChangeAccounts(StandInStore store, int domainId, JsonArray requests, JsonObject request, Action<JsonObject> change, bool refresh = false)
        {
            var accounts = Accounts(store, domainId);
            if (accounts.Count == 0) return Fail($"Unknown DomainId ({domainId}).");
            foreach (var a in accounts)
            {
                change(a);
            }
            requests.Add(request);
            if (refresh) Refresh(store, "managedaccount", domainId.ToString());
            return Ok(domainId);
        }

        /// <summary>
        /// Sends {"type":"refresh","target":target,"data":data} to every registered socket, after
        /// what is already being sent to it (one send at a time per socket). Called under store.Gate.
        /// </summary>
        static void Refresh(StandInStore store, string target, string data)
        {
            var message = Encoding.UTF8.GetBytes(new JsonObject { ["type"] = "refresh", ["target"] = target, ["data"] = data }.ToJsonString());
            foreach (var socket in store.Sockets.Keys.ToList())
            {
                store.Sockets[socket] = store.Sockets[socket].ContinueWith(_ => socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
            }
        }

        static IResult RecordUsage(StandInStore store, HttpRequest r, string accountType, int id, string how)
        {
            store.Usage.Add(new JsonObject
            {
                ["AccountType"] = accountType,
                ["Id"] = id,
                ["UsageType"] = how,
                ["TechPublicKey"] = TechKey(r),
                ["CreatedDateTime"] = StandInStore.Now(),
            });
            return Ok(id);
        }

        /// <summary>
        /// Encrypts a short text for the holder of publicKeyXml as the clients' RSA.EncryptS reads
        /// it: UTF-16 bytes, OAEP padding, base64 (one block: the text is kept under 26 characters).
        /// </summary>
        static string EncryptForKey(string publicKeyXml, string text)
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            return Convert.ToBase64String(rsa.Encrypt(Encoding.Unicode.GetBytes(text), RSAEncryptionPadding.OaepSHA1));
        }
    }
}
