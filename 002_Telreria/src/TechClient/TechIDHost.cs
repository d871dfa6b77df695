/*
 * Wraps a REST client for a tech's connection to its host. It finds the host address from a client
 * GUID and stores the client GUID, tech public key and client version in the shared name-value
 * collection. Authenticated calls follow one sequence: sign either the request body, or the
 * host-synchronised time plus the endpoint, with the caller's RSA wrapper; send the request; then
 * strip the signature so later requests do not carry it. Nested Tech, Vault, Release, Login and
 * Elevate objects each hold a reference back to one host instance. They build endpoint paths on
 * top of its signed and unsigned helpers, so they share its stored values, time cache and setup.
 * Unreadable replies usually become caller-supplied default objects rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Telreria.TechClient
{
  /// <summary>
  /// Every sub-client sends through one instance of this class. A value changed here, for example
  /// ClientGuid by PutMobileShareRequest, therefore affects later requests from all of them.
  /// </summary>
  public class TechIDHost : RESTClient
  {
    /// <summary>
    /// Sub-clients are created once in the constructor. Each keeps a back reference to this
    /// instance instead of holding its own connection.
    /// </summary>
    public Tech tech;
    public Vault vault;
    public Release release;
    public Login login;
    public Elevate elevate;

    /// <summary>
    /// Kept in nvc next to the other request values. The getter yields an empty string when the key
    /// is absent.
    /// </summary>
    public string ClientGuid
    {
      get => nvc.Get("ClientGuid") ?? "";
      set
      {
        // Removing first leaves only the new value under the key, instead of a second entry beside
        // the old one.
        nvc.Remove("ClientGuid");
        nvc.Add("ClientGuid", value);
      }
    }

    /// <summary>
    /// Stored the same way as ClientGuid. GetVaultPasswordList overwrites it from the keys it is
    /// given, and the new value stays set afterwards.
    /// </summary>
    public string TechPublicKey
    {
      get => nvc.Get("TechPublicKey") ?? "";
      set
      {
        nvc.Remove("TechPublicKey");
        nvc.Add("TechPublicKey", value);
      }
    }

    /// <summary>
    /// Copy constructor. Only the client GUID and tech public key carry over, so the copy looks up
    /// the host address again and starts with an empty time cache.
    /// </summary>
    public TechIDHost(TechIDHost techidhost) : this(techidhost.ClientGuid, techidhost.TechPublicKey)
    {
    }

    /// <summary>
    /// Host time read at the last sync. DateTime.MinValue means no sync has happened yet, or that
    /// GetTime must fetch again on its next call.
    /// </summary>
    DateTime CH_Time = DateTime.MinValue;
    /// <summary>
    /// Local clock reading taken at that same sync. Later estimates add the local time elapsed
    /// since this point.
    /// </summary>
    DateTime DS_Time = DateTime.MinValue;
    //used by CentralHost and TechCentralHost

    public TechIDHost (string clientGuid, string techPublicKey="", Action<string, BasicLogger.LogLevels> loggingFunction = null) : base(true)
    {
      // LoggingFunction is static on RESTClient, so passing a logger here replaces it for every
      // client in the process, not only this one.
      if (loggingFunction != null) RESTClient.LoggingFunction = loggingFunction;

      // The host address is looked up from the client GUID before Setup, so the GUID decides which
      // server every later call reaches.
      string hostAddress = GetHostAddress(clientGuid, "");
      Setup(hostAddress, 30);

      // Uppercased so the stored value is the same whatever case the caller used.
      ClientGuid = clientGuid.ToUpper();
      TechPublicKey = techPublicKey;

      nvc.Add("TechClientVersion", Consts.Version);

      tech = new Tech(this);
      vault = new Vault(this);
      release = new Release(this);
      login = new Login(this);
      elevate = new Elevate(this);
    }

    /// <summary>
    /// Checks a client GUID against the fixed TechIDHostAddress rather than a per-client host. A
    /// malformed GUID throws "Bad Format". An empty reply, or a reply equal to the one fixed
    /// address tested below, throws "No Host for ClientGuid". The method never returns false; true
    /// means the lookup returned some other value.
    /// </summary>
    public static bool VerifyClientGuid(string ClientGuid)
    {
      Guid g;
      if (!Guid.TryParse(ClientGuid, out g)) throw new Exception("Bad Format");
      
      // A separate client is used, so this static check neither needs nor changes any TechIDHost
      // instance.
      RESTClient r = new RESTClient(Consts.TechIDHostAddress, 30);
      r.nvc.Add("ClientGuid", ClientGuid);    
      string s = r.Get($"/management/host/clientguid");
      if (s == "" || s=="https://honeypot.meldabex.com") throw new Exception("No Host for ClientGuid");

      return true;
    }

    /// <summary>
    /// Formats year, month and day separated by " - " with spaces, then a 24-hour time. This exact
    /// text is what SignTheTime signs and sends, so changing the format changes every signed
    /// string.
    /// </summary>
    public string GetTimeStr() => GetTime().ToString("yyyy - MM - dd HH:mm:ss");

    /// <summary>
    /// Estimates the host's clock from one fetch. The first call, or the first call after a reset,
    /// reads /management/time and records the local time alongside it. Later calls add the local
    /// elapsed time to that host reading. Example: the host said 10:00 when the local clock read
    /// 09:55; at local 10:25 the result is 10:30.
    /// </summary>
    public DateTime GetTime()
    {
      if (CH_Time == DateTime.MinValue)
      {
        //first time
        DateTime d;
        // If the reply does not parse as a date, local time is used instead, so the offset is zero
        // until the next fetch.
        if (DateTime.TryParse(Get("/management/time"), out d))
        {
          CH_Time = d;
        }
        else CH_Time = DateTime.Now;
        // Recorded after the fetch returns; every later estimate is measured from this moment.
        DS_Time = DateTime.Now;
        // The first call returns the host reading directly, with no elapsed-time adjustment.
        return CH_Time;
      }

      //shouldn't need to get the time from the host more than once every 10 hours or so (using 24 for now).
      TimeSpan ts = DateTime.Now - DS_Time;
      DateTime ans = CH_Time + ts;
      // Duration also treats a backwards local clock jump of more than 24 hours as expired. This
      // call still returns its estimate; only the next call goes back to the host.
      if (ts.Duration() > TimeSpan.FromHours(24)) CH_Time = DateTime.MinValue; //causes a recheck next time.

      return ans;
    }

    /// <summary>
    /// Signs the time string, a literal " *** " separator and the lower-cased endpoint. Both the
    /// signature and the exact signed time string are then stored. Example: for endpoint
    /// "/Tech/Leafs" the signed text is the time string followed by " *** /tech/leafs". GetTimeStr
    /// runs before the new signature is stored, so any time fetch it makes does not carry that
    /// signature.
    /// </summary>
    public void SignTheTime(string endpoint, SimpleRSAWrapper keys)
    {
      string t = GetTimeStr();
      string sig = keys.Sign(t + " *** " + endpoint.ToLower());
      nvc.Remove("Signature");
      nvc.Add("Signature", sig);
      nvc.Remove("Time");
      nvc.Add("Time", t);
    }

    /// <summary>
    /// Signs the data string exactly as given. The signature goes onto the content headers when
    /// content is not null, and into nvc. Unlike SignTheTime, it sets no Time value.
    /// </summary>
    public void SignData(string data, SimpleRSAWrapper keys, HttpContent content)
    {
      string sig = keys.Sign(data);
      content?.Headers.Add("Signature", sig);
      nvc.Remove("Signature");
      nvc.Add("Signature", sig);
    }

    /// <summary>
    /// Clears both values the signing methods store. The helpers below call it after each signed
    /// request, so a later unsigned request on this instance does not send a stale signature.
    /// </summary>
    public void RemoveSignature()
    {
      nvc.Remove("Signature");
      nvc.Remove("Time");
    }

    public List<RESTData.AccountInfo> GetManagedAccountInfoList(string techPublicKey, SimpleRSAWrapper keys) => tech.GetAccountInfoList(keys);

    public List<RESTData.TechPassword> GetTechPasswordList(string techPublicKey, SimpleRSAWrapper keys) => tech.GetTechPasswordList(keys);

    public List<RESTData.Vault> GetVaultList(SimpleRSAWrapper keys) => vault.GetVaultListAll(keys);

    /// <summary>
    /// Sets TechPublicKey from the tech keys before the signed request, and leaves it set for later
    /// calls.
    /// </summary>
    public List<RESTData.VaultPassword> GetVaultPasswordList(KeysAES techKeys, KeysAES vaultKeys)
    {
      TechPublicKey = techKeys.PublicKey;
      return vault.GetAllClientCredentials(techKeys.RSAWrapper);
    }

    /// <summary>
    /// The path is appended to tech/image/ unchanged, so callers supply any subfolders themselves.
    /// </summary>
    public byte[] GetBrandingImage(string path) => GetBytes("tech/image/" + path, true);

    /// <summary>
    /// With no body, Send authenticates with a time signature over the address; with a body, it
    /// signs the JSON instead. Unlike the Get, Put and Post helpers below, it leaves the signature
    /// values in nvc after the call.
    /// </summary>
    public string Send(SimpleRSAWrapper keys, string address, string jsonContent, HttpMethod method = null)
    {
      HttpContent content = null;
      if (String.IsNullOrEmpty(jsonContent))
      {
        SignTheTime(address, keys);
      }
      else
      {
        SignData(jsonContent, keys, content);
        content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
      }
      return SendConnected(address, content, null, method);
    }

    /// <summary>
    /// Deserialises the signed GET reply with JSON.TryDeserialize, returning defaultValue when the
    /// reply cannot be read as T. The typed helpers below follow the same shape.
    /// </summary>
    public T GetAuthedObject<T>(SimpleRSAWrapper keys, string address, T defaultValue) => JSON.TryDeserialize(GetAuthed(keys, address), defaultValue);

    /// <summary>
    /// The signature is stored just before the request and removed right after it, so it applies
    /// only to this address. The time inside it comes from GetTime, which may first fetch the host
    /// time.
    /// </summary>
    public string GetAuthed(SimpleRSAWrapper keys, string address)
    {
      ClearLastException();
      SignTheTime(address, keys);
      string r = Get(address);
      RemoveSignature();
      return r;
    }

    public T GetUnsignedObject<T>(string address, T defaultValue) => JSON.TryDeserialize(GetUnsigned(address), defaultValue);

    public string GetUnsigned(string address)
    {
      ClearLastException();
      // Removes any leftover signature first, so this request is sent without one.
      RemoveSignature();
      return Get(address);
    }

    public async Task<T> AsyncGetAuthedObject<T>(SimpleRSAWrapper keys, string address, T defaultValue) => JSON.TryDeserialize(await AsyncGetAuthed(keys, address), defaultValue);

    /// <summary>
    /// Same sign, send and remove order as GetAuthed, but awaited. Between signing and removal the
    /// signature stays in the shared collection, so any other request started on this instance in
    /// that window carries it too.
    /// </summary>
    public async Task<string> AsyncGetAuthed(SimpleRSAWrapper keys, string address)
    {
      SignTheTime(address, keys);
      string r = await AsyncGet(address);
      RemoveSignature();
      return r;
    }

    public T DeleteAuthedObject<T>(SimpleRSAWrapper keys, string address, T defaultValue) => JSON.TryDeserialize(DeleteAuthed(keys, address), defaultValue);

    /// <summary>
    /// DELETE sends no body, so authentication is always the time-plus-endpoint signature.
    /// </summary>
    public string DeleteAuthed(SimpleRSAWrapper keys, string address)
    {
      ClearLastException();
      SignTheTime(address, keys);
      string r = Delete(address);
      RemoveSignature();
      return r;
    }

    /// <summary>
    /// Serialises objContent with JSON.Serialize and passes the text to PutAuthed, so the signed
    /// string is exactly the body that is sent.
    /// </summary>
    public T PutAuthedObject<T>(SimpleRSAWrapper keys, string address, object objContent, T defaultValue) => JSON.TryDeserialize(PutAuthed(keys, address, JSON.Serialize(objContent)), defaultValue);

    public T PutAuthedJSON<T>(SimpleRSAWrapper keys, string address, string jsonContent, T defaultValue) => JSON.TryDeserialize(PutAuthed(keys, address, jsonContent), defaultValue);

    /// <summary>
    /// Null or empty JSON means no body: the request goes out with null content and a time
    /// signature over the address. The usage-posting methods authenticate this way. Otherwise the
    /// content is built first, so SignData can add the signature to its headers as well as to nvc.
    /// </summary>
    public string PutAuthed(SimpleRSAWrapper keys, string address, string jsonContent)
    {
      ClearLastException();
      HttpContent content = null;
      if (String.IsNullOrEmpty(jsonContent))
      {
        SignTheTime(address, keys);
      }
      else
      {
        content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
        SignData(jsonContent, keys, content);
      }
      string r = Put(address, content);
      RemoveSignature();
      return r;
    }

    public T PostAuthedObject<T>(SimpleRSAWrapper keys, string address, object objContent, T defaultValue) => JSON.TryDeserialize(PostAuthed(keys, address, JSON.Serialize(objContent)), defaultValue);

    public T PostAuthedJSON<T>(SimpleRSAWrapper keys, string address, string jsonContent, T defaultValue) => JSON.TryDeserialize(PostAuthed(keys, address, jsonContent), defaultValue);

    /// <summary>
    /// Same flow as PutAuthed, sent as a POST.
    /// </summary>
    public string PostAuthed(SimpleRSAWrapper keys, string address, string jsonContent)
    {
      ClearLastException();
      HttpContent content = null;
      if (String.IsNullOrEmpty(jsonContent))
      {
        SignTheTime(address, keys);
      }
      else
      {
        content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
        SignData(jsonContent, keys, content);
      }
      string r = Post(address, content);
      RemoveSignature();
      return r;
    }

    /// <summary>
    /// Vault operations. Every method signs through the shared host. When a reply cannot be read,
    /// each returns the default it passes in: an empty list, a SimpleDefault message, or default(T)
    /// for single credentials.
    /// </summary>
    public class Vault
    {
      TechIDHost techidhost;
      public Vault(TechIDHost techidhostIn)
      {
        techidhost = techidhostIn;
      }

      /// <summary>
      /// Shares a vault by encrypting its private key with the recipient tech's public key, so only
      /// the holder of that tech's private key can recover it. The serialised VaultShareKey is sent
      /// as a PUT to the vault's tech endpoint, with the body signed by the sender's techKey.
      /// </summary>
      public RESTData.SimpleReturn SendVaultPrivateKey(int VaultId, string forTechPublicKey, RSA vaultKey, RSA techKey)
      {
        // An RSA object holding only the recipient's public key is enough to encrypt.
        RSA distributeToMe = new RSA { PublicKey = forTechPublicKey };

        var o = new RESTData.VaultShareKey
        {
          VaultId = VaultId,
          TechPublicKey = forTechPublicKey,
          EncryptedVaultKey = distributeToMe.EncryptS(vaultKey.PrivateKey)
        };

        string address = $"/tech/vault/{VaultId}/tech";
        // techKey, not the vault key, is wrapped to sign this request.
        return techidhost.PutAuthedObject(new SimpleRSAWrapper(techKey), address, o, new RESTData.SimpleDefault("Request failed; default return."));
      }

      /// <summary>
      /// Denial is a signed DELETE addressed by the share request id, not the vault id.
      /// </summary>
      public RESTData.SimpleReturn DenyVaultShareRequest(int VaultShareRequestId, SimpleRSAWrapper keys)
      {
        string address = $"/tech/vault/sharerequest/{VaultShareRequestId}";
        return techidhost.DeleteAuthedObject(keys, address, new RESTData.SimpleDefault("Request failed; default return."));
      }

      public List<RESTData.VaultPassword> GetAllClientCredentials(SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, "/tech/vault/allclientcredentials", new List<RESTData.VaultPassword>());

      public async Task<List<RESTData.VaultPassword>> GetAllClientCredentialsAsync(SimpleRSAWrapper keys) => await techidhost.AsyncGetAuthedObject(keys, "/tech/vault/allclientcredentials", new List<RESTData.VaultPassword>());

      /// <summary>
      /// The fallback is default(RESTData.VaultPassword), so callers get that default rather than
      /// an empty object when the reply cannot be read.
      /// </summary>
      public async Task<RESTData.VaultPassword> GetCredentialAsync(int VaultId, int VaultPasswordId, SimpleRSAWrapper keys) => await techidhost.AsyncGetAuthedObject(keys, $"/tech/vault/{VaultId}/{VaultPasswordId}", default(RESTData.VaultPassword));

      /// <summary>
      /// The path takes the password id from the object itself, so newVaultPassword must already
      /// carry the id of the credential it replaces.
      /// </summary>
      public RESTData.SimpleReturn UpdateCredential(RESTData.VaultPassword newVaultPassword, int VaultId, SimpleRSAWrapper techKey) => techidhost.PutAuthedJSON(techKey, $"/tech/vault/{VaultId}/{newVaultPassword.VaultPasswordId}", JSON.Serialize(newVaultPassword), new RESTData.SimpleDefault("Request failed; default return."));

      public List<RESTData.Vault> GetVaultListAll(SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/vault/listall", new List<RESTData.Vault>());

      public async Task<List<RESTData.Vault>> GetVaultListAllAsync(SimpleRSAWrapper keys) => await techidhost.AsyncGetAuthedObject(keys, $"/tech/vault/listall", new List<RESTData.Vault>());
      
      public List<RESTData.VaultShareRequestMessage> GetShareRequestMessages (SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/vault/sharerequestmessages", new List<RESTData.VaultShareRequestMessage>());

      public List<RESTData.VaultShareRequest> GetShareRequests (SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/vault/sharerequests", new List<RESTData.VaultShareRequest>());

      public async Task<List<RESTData.VaultShareRequest>> GetShareRequestsAsync (SimpleRSAWrapper keys) => await techidhost.AsyncGetAuthedObject(keys, $"/tech/vault/sharerequests", new List<RESTData.VaultShareRequest>());

      /// <summary>
      /// Fetches pending share requests with the signed keys, then fulfils them. techKey signs each
      /// share PUT, and getVaultKey supplies the vault private key for each VaultId.
      /// </summary>
      public int FulfillAutoShareRequests(SimpleRSAWrapper keys, RSA techKey, Func<int, RSA> getVaultKey, Action<string, BasicLogger.LogLevels> log = null)
        => FulfillAutoShareRequests(GetShareRequests(keys), techKey, getVaultKey, log);

      /// <summary>
      /// Only the request list is fetched asynchronously. The per-request sends are synchronous, so
      /// the loop runs on the thread pool through Task.Run.
      /// </summary>
      public async Task<int> FulfillAutoShareRequestsAsync(SimpleRSAWrapper keys, RSA techKey, Func<int, RSA> getVaultKey, Action<string, BasicLogger.LogLevels> log = null)
      {
        var requests = await GetShareRequestsAsync(keys);
        return await Task.Run(() => FulfillAutoShareRequests(requests, techKey, getVaultKey, log));
      }

      /// <summary>
      /// Handles each request independently and counts only successful shares. A blank target key
      /// is skipped silently. A null vault key is logged at Debug and skipped. A failed reply or
      /// any exception is logged as a Warning, and the loop continues. Example: three requests, one
      /// with a blank key, one whose vault key is not loaded and one accepted, return 1.
      /// </summary>
      int FulfillAutoShareRequests(List<RESTData.VaultShareRequest> requests, RSA techKey, Func<int, RSA> getVaultKey, Action<string, BasicLogger.LogLevels> log)
      {
        int shared = 0;
        foreach (var request in requests)
        {
          try
          {
            // With no target public key there is nothing to encrypt the vault key to.
            if (String.IsNullOrWhiteSpace(request.ShareToTechPublicKey)) continue;

            RSA vaultKey = getVaultKey(request.VaultId);
            if (vaultKey == null)
            {
              log?.Invoke($"AutoShare: no key loaded for vault {request.VaultId}; skipping request {request.VaultShareRequestId}.", BasicLogger.LogLevels.Debug);
              continue;
            }

            // Each share is its own signed PUT; result.Success decides whether it counts.
            var result = SendVaultPrivateKey(request.VaultId, request.ShareToTechPublicKey, vaultKey, techKey);
            if (result.Success)
            {
              shared++;
            }
            else
            {
              log?.Invoke($"AutoShare: failed to share vault {request.VaultId} to tech {request.ShareToTechId}: '{result.Message}'.", BasicLogger.LogLevels.Warning);
            }
          }
          catch (Exception e)
          {
            log?.Invoke($"AutoShare: error sharing vault {request.VaultId} to tech {request.ShareToTechId}: '{e.Message}'.", BasicLogger.LogLevels.Warning);
          }
        }
        return shared;
      }
    }

    /// <summary>
    /// Tech-level operations. Most methods sign through the host. PostKeyInfo, PostKeyInfo2,
    /// GetOptions, GetFirebaseConfig, PutMobileShareRequest and GetMobileShareResponse send nothing
    /// signed through nvc. PostOneTimeShare signs only its content.
    /// </summary>
    public class Tech
    {
      TechIDHost techidhost;
      public Tech(TechIDHost techidhostIn)
      {
        techidhost = techidhostIn;
      }

      public List<RESTData.AccountInfo> GetAccountInfoList(SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/account_info/list", new List<RESTData.AccountInfo>());

      public async Task<List<RESTData.AccountInfo>> GetAccountInfoListAsync(SimpleRSAWrapper keys) => await techidhost.AsyncGetAuthedObject(keys, $"/tech/account_info/list", new List<RESTData.AccountInfo>());

      public List<RESTData.AccountInfo> GetAccountInfo(int DomainId, SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/account_info/{DomainId}", new List<RESTData.AccountInfo>());

      public async Task<List<RESTData.AccountInfo>> GetAccountInfoAsync (int DomainId, SimpleRSAWrapper keys) => await techidhost.AsyncGetAuthedObject(keys, $"/tech/account_info/{DomainId}", new List<RESTData.AccountInfo>());

      public bool PostUsage (LogUsage usage, SimpleRSAWrapper keys) => PostUsage(usage.AccountType, usage.Id, usage.UsageType, keys);
      /// <summary>
      /// Maps the account type to one of three usage endpoints. Archive types reuse the same
      /// endpoint with "history" appended to how. Example: ("UserArchive", 7, "copy") sends a PUT
      /// to /tech/techpassword/7/used/copyhistory. Any other type returns false without a request.
      /// </summary>
      public bool PostUsage(string AccountType, int Id, string how, SimpleRSAWrapper keys)
      {
        switch (AccountType)
        {
          case "Managed": return PostManagedPasswordUsageSigned(Id, how, keys);
          case "User": return PostTechPasswordUsageSigned(Id, how, keys);
          case "Vault": return PostVaultPasswordUsageSigned(Id, how, keys);
          case "ManagedArchive": return PostManagedPasswordUsageSigned(Id, how+"history", keys);
          case "UserArchive": return PostTechPasswordUsageSigned(Id, how + "history", keys);
          case "VaultArchive": return PostVaultPasswordUsageSigned(Id, how + "history", keys);
          default: return false;
        }
      }

      /// <summary>
      /// Returns false without sending when CheckConnection(false) fails. The PUT has no body, so
      /// PutAuthedJSON signs the time plus the address. Any exception, or a reply that reads as
      /// unsuccessful, also gives false, so callers learn only whether the usage was recorded.
      /// </summary>
      public bool PostManagedPasswordUsageSigned(int DomainId, string how, SimpleRSAWrapper keys)
      {
        if (!techidhost.CheckConnection(false)) return false;

        try
        {
          string address = $"/tech/account/{DomainId}/used/{how}";
          var o = new RESTData.SimpleDefault("PostAccountUsage request failed to get a response.");
          var result = techidhost.PutAuthedJSON(keys, address, null, o);
          return result.Success;
        }
        catch (Exception e)
        {
          return false;
        }
      }

      /// <summary>
      /// Same flow as PostManagedPasswordUsageSigned, on the tech password endpoint.
      /// </summary>
      public bool PostTechPasswordUsageSigned(int TechPasswordId, string how, SimpleRSAWrapper keys)
      {
        if (!techidhost.CheckConnection(false)) return false;

        try
        {
          string address = $"/tech/techpassword/{TechPasswordId}/used/{how}";
          var o = new RESTData.SimpleDefault("PostTechPasswordUsageSigned request failed to get a response.");
          var result = techidhost.PutAuthedJSON(keys, address, null, o);
          return result.Success;
        }
        catch (Exception e)
        {
          return false;
        }
      }

      /// <summary>
      /// Same flow, on the vault endpoint keyed by the vault password id.
      /// </summary>
      public bool PostVaultPasswordUsageSigned(int VaultPasswordId, string how, SimpleRSAWrapper keys)
      {
        if (!techidhost.CheckConnection(false)) return false;

        try
        {
          string address = $"/tech/vault/{VaultPasswordId}/used/{how}";
          var o = new RESTData.SimpleDefault("PostVaultPasswordUsage request failed to get a response.");
          var result = techidhost.PutAuthedJSON(keys, address, null, o);
          return result.Success;
        }
        catch (Exception e)
        {
          return false;
        }
      }

      /// <summary>
      /// The second factor arrives already encrypted. It is wrapped in an AccountInfo stamped with
      /// the local time and sent as the signed body.
      /// </summary>
      public RESTData.SimpleReturn PostAccountInfoSecondFactor(int DomainId, string EncryptedSecondFactor, SimpleRSAWrapper keys)
      {
        var o = new RESTData.AccountInfo { DomainId = DomainId, EncryptedSecondFactor = EncryptedSecondFactor, CreatedDateTime = DateTime.Now };
        var o2 = new RESTData.SimpleDefault("PostAccountInfoSecondFactor request failed to get a response.");

        return techidhost.PutAuthedObject(keys, "/tech/account_info/secondfactor", o, o2);
      }

      /// <summary>
      /// Asks for the full history; the overload below adds StartDaysAgo and EndDaysAgo to the
      /// path.
      /// </summary>
      public List<RESTData.ArchiveAccountInfo> GetArchiveManagedPasswordInfoList(int DomainId, SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/account_info/history/{DomainId}", new List<RESTData.ArchiveAccountInfo>());

      public List<RESTData.TechPasswordArchive> GetArchiveTechPasswordInfoList (int TechPasswordId, SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/techpassword/history/{TechPasswordId}", new List<RESTData.TechPasswordArchive>());

      public List<RESTData.ArchiveAccountInfo> GetArchiveManagedPasswordInfoList(int DomainId, int StartDaysAgo, int EndDaysAgo, SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/account_info/history/{DomainId}/{StartDaysAgo}/{EndDaysAgo}", new List<RESTData.ArchiveAccountInfo>());

      public List<RESTData.VaultPasswordArchive> GetArchiveVaultPasswordInfoList(int VaultPasswordId, SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/vaultpassword/history/{VaultPasswordId}", new List<RESTData.VaultPasswordArchive>());

      //PostKeyInfo does not need authentication
      //PostKeyInfo is used to "log in" to TechCentralHost for the first time
      public RESTData.SimpleReturn PostKeyInfo(string PublicKey, string Name, string FirstName, string LastName, string Email, string phone)
      {
        // Plain JSON body with no signature; the key being registered travels inside it.
        var tech = new RESTData.Tech { Name = Name, FirstName = FirstName, LastName = LastName, Email = Email, Phone = phone, PublicKey = PublicKey};
        HttpContent content = new StringContent(JSON.Serialize(tech), Encoding.UTF8, "application/json");
        string r = techidhost.Put($"/tech/info", content);
        return techidhost.Deserialize(r, new RESTData.SimpleDefault("Failed to get a response from CentralHost in PostKeyInfo."));
      }

      //answers the host's encrypted challenge to prove ownership of the key
      public RESTData.SimpleReturn PostKeyInfo2(SimpleRSAWrapper keys, string PublicKey, string Name, string FirstName, string LastName, string Email, string phone)
      {
        // First step: the PUT to /tech/info2/holding returns a holding record with a challenge
        // encrypted to the submitted key. keys must hold the private half of PublicKey, or
        // DecryptS cannot recover the challenge.
        var tech = new RESTData.Tech { Name = Name, FirstName = FirstName, LastName = LastName, Email = Email, Phone = phone, PublicKey = PublicKey };
        HttpContent content = new StringContent(JSON.Serialize(tech), Encoding.UTF8, "application/json");
        string r = techidhost.Put($"/tech/info2/holding", content);
        RESTData.TechKeyHolding holding = techidhost.Deserialize(r, new RESTData.TechKeyHolding());

        // The decrypted challenge goes back unchanged together with TechKeyHoldingId, which ties
        // the answer to this holding.
        string challenge = keys.DecryptS(holding.EncryptedTechChallenge);

        RESTData.TechKeyAnswer answer = new RESTData.TechKeyAnswer() { TechChallenge = challenge, TechKeyHoldingId = holding.TechKeyHoldingId };
        HttpContent content2 = new StringContent(JSON.Serialize(answer), Encoding.UTF8, "application/json");
        r = techidhost.Put($"/tech/info2", content2);
        return techidhost.Deserialize(r, new RESTData.SimpleDefault("PostKeyInfo2 failed to get a response."));
      }


      //CentralHost and TechCentralHost
      //these require the keys to be used
      public async Task<List<RESTData.TechPassword>> GetTechPasswordListAsync(SimpleRSAWrapper keys) => await techidhost.AsyncGetAuthedObject(keys, $"/tech/techpassword", new List<RESTData.TechPassword>());

      public List<RESTData.TechPassword> GetTechPasswordList(SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/techpassword", new List<RESTData.TechPassword>());

      /// <summary>
      /// Falls back to default(RESTData.TechPassword) when the reply cannot be read.
      /// </summary>
      public async Task<RESTData.TechPassword> GetTechPasswordAsync(int TechPasswordId, SimpleRSAWrapper keys) => await techidhost.AsyncGetAuthedObject(keys, $"/tech/techpassword/{TechPasswordId}", default(RESTData.TechPassword));

      /// <summary>
      /// loads from central host to local and syncs asap
      /// </summary>
      /// <param name="local"></param>
      /// <returns></returns>
      public Dictionary<string, string> GetOptionsCached(ref Options local)
      {
        // Server options win whenever the host returns any. Known names it omits are filled with
        // empty strings, local copies of names it no longer sends are deleted, and everything
        // returned is written back under the CentralHostOption prefix and saved once. An empty
        // reply, including one from a failed request, instead rebuilds the dictionary from local
        // copies and leaves storage untouched. Example: known names A and B, host returns A and C;
        // the result holds A, C and B as "", and all three are stored.
        var options = GetOptions();

        if (options.Count == 0 )
        {
          //host returned nothing, use the local copies
          options.Clear();
          foreach (string optionName in Options.TechClientOptionNames)
          {
            // Each value is read through the prefixed key, the same key the sync branch writes to.
            options.Add(optionName, local.GetOptionString(Options.CentralHostOption + optionName));
          }

          return options;
        }

        //check to make sure all the options that we have are present
        foreach (string s in Options.TechClientOptionNames)
        {
          if (!options.ContainsKey(s))
          {
            // The blank placeholders are stored too, so a later offline call reads "" for them
            // rather than an older value.
            options.Add(s, ""); //host doesn't have this one
            LoggingFunction?.Invoke($"CentralHost did not return the option '{s}'.", BasicLogger.LogLevels.Debug);
          }
        }

        //remove all the extraneous options from database
        List<string> removing = local.GetAllCentralHostOptions();
        // Names from GetAllCentralHostOptions are compared with the server keys as they are; the
        // prefix is added only for the delete.
        foreach (string o in removing)
        {
          if (!options.ContainsKey(o)) local.DeleteOption(Options.CentralHostOption + o);
        }

        //set Local options to whatever the server has
        foreach (var option in options)
        {
          // Names the host sends beyond TechClientOptionNames are stored as well. Save runs once
          // after the loop.
          local.SetOptionString(Options.CentralHostOption + option.Key, option.Value, false);
        }
        local.Save();

        return options;
      }

      //CentralHost and TechCentralHost
      public Dictionary<string, string> GetOptions()
      {
        var blank = new Dictionary<string, string>();

        try
        {
          // A reply that fails to deserialise also gives an empty dictionary, which
          // GetOptionsCached treats the same as an unreachable host.
          return techidhost.GetUnsignedObject("/tech/options/all", new Dictionary<string, string>());
        }
        catch (Exception e)
        {
          LoggingFunction?.Invoke($"Exception loading client options from CH: {e.Message}", BasicLogger.LogLevels.Debug);
          //client is too old to know about the /tech/options/all list;
          return new Dictionary<string, string>();
        }
      }

      //Mobile apps only - loads the Firebase keys from CentralHost.
      //Unauthenticated bootstrap: the app needs these BEFORE it can talk to Firebase, so
      //no shared key exists yet. Transport security (HTTPS) is the trust anchor.
      public RESTData.FirebaseClientConfig GetFirebaseConfig()
      {
        try
        {
          // Sent without a signature. Any exception is logged at Debug and returns an empty config
          // object, so callers check its fields rather than catch.
          return techidhost.GetUnsignedObject<RESTData.FirebaseClientConfig>("/tech/firebaseconfig", new RESTData.FirebaseClientConfig());
        }
        catch (Exception e)
        {
          LoggingFunction?.Invoke($"Exception loading Firebase config from CH: {e.Message}", BasicLogger.LogLevels.Debug);
          return new RESTData.FirebaseClientConfig();
        }
      }


      //CentralHost and TechCentralHost
      //this class requires the keys to be used
      public RESTData.SimpleReturn PostTechPassword(RESTData.TechPassword t, SimpleRSAWrapper keys)
      {
        // The target id in the path comes from t.TechPasswordId, and the whole object is the
        // signed body.
        return techidhost.PutAuthedObject(keys, $"/tech/techpassword/{t.TechPasswordId}", t, new RESTData.SimpleDefault("PostTechPassword failed to get a response."));
      }

      // TechCentralHost only (Mobile apps).
      // Registers this device's FCM token for the given platform.
      public RESTData.SimpleReturn RegisterDeviceToken(string platform, string fcmToken, SimpleRSAWrapper keys)
      {
        var o = new RESTData.DeviceTokenRegistration { Platform = platform, FcmToken = fcmToken };
        // The signed body pairs the platform with the token; UnregisterDeviceToken removes the
        // token by platform alone.
        return techidhost.PutAuthedObject(keys, "/tech/devicetoken", o, new RESTData.SimpleDefault("RegisterDeviceToken failed to get a response."));
      }

      // TechCentralHost only (Mobile apps).
      // Clears the device's FCM token for the given platform (ios / android).
      public RESTData.SimpleReturn UnregisterDeviceToken(string platform, SimpleRSAWrapper keys)
      {
        return techidhost.DeleteAuthedObject(keys, "/tech/devicetoken/" + platform, new RESTData.SimpleDefault("UnregisterDeviceToken failed to get a response."));
      }

      //CentralHost and TechCentralHost
      //this class requires the keys to be used
      public RESTData.SimpleReturn DeleteTechPassword(int TechPasswordId, SimpleRSAWrapper keys)
      {
        // Deletion is a signed PUT to a delete path. The body carries only the id and a local
        // timestamp, so the signed text differs between calls.
        var o = new RESTData.TechPassword { TechPasswordId = TechPasswordId, CreatedDateTime = DateTime.Now };
        return techidhost.PutAuthedObject(keys, $"/tech/techpassword/delete/{TechPasswordId}", o, new RESTData.SimpleDefault("DeleteTechPassword failed to get a response."));
      }

      //TechCentralHost and CentralHost
      public RESTData.SimpleReturn PostAccountRequest(int DomainId, string Status, SimpleRSAWrapper keys)
      {
        // Status is passed through as given; the domain id appears both in the path and in the
        // body.
        var request = new RESTData.AccountInfo { DomainId = DomainId, Status = Status, CreatedDateTime = DateTime.Now };
        return techidhost.PutAuthedObject(keys, $"/tech/account/jitrequest/{DomainId}", request, new RESTData.SimpleDefault("PostAccountRequest failed to get a response."));
      }

      public RESTData.SimpleReturn PostAccountIsHidden(int DomainId, bool isHidden, SimpleRSAWrapper keys)
      {
        // The hidden flag travels as int_data 1 or 0, and the domain id as string_data. A fresh
        // 16-character random value in DataToSign makes every signed body unique, even for
        // repeated identical requests.
        var o = new RESTData.SignedRandomData { CreatedDateTime = DateTime.Now, int_data = isHidden?1:0, DataToSign = PasswordGenerator.SuggestRandomPassword(16), string_data = DomainId.ToString(), datetime_data = DateTime.Now };
        return techidhost.PutAuthedObject(keys, $"/tech/account/{DomainId}/ishidden", o, new RESTData.SimpleDefault("PostAccountIsHidden failed to get a response."));
      }

      // List leafs - TechCentralHost
      public List<RESTData.AccountLeaf> GetLeafs(SimpleRSAWrapper keys)
      {
        try
        {
          // Results are ordered by Path, ascending. Any exception in the request or the ordering
          // gives an empty list instead of propagating. The next two variants differ only in
          // endpoint.
          var list = techidhost.GetAuthedObject(keys, $"/tech/leafs", new List<RESTData.AccountLeaf>());
          var ol = from leaf in list
                   orderby leaf.Path
                   select leaf;

          return ol.ToList();
        }
        catch (Exception e)
        {
          return new List<RESTData.AccountLeaf>();
        }
      }
      // List leafs - TechCentralHost
      public List<RESTData.AccountLeaf> GetLeafsAccounts(SimpleRSAWrapper keys)
      {
        try
        {
          var list = techidhost.GetAuthedObject(keys, $"/tech/leafs/accounts", new List<RESTData.AccountLeaf>());
          var ol = from leaf in list
                   orderby leaf.Path
                   select leaf;

          return ol.ToList();
        }
        catch (Exception e)
        {
          return new List<RESTData.AccountLeaf>();
        }
      }
      // List leafs - TechCentralHost
      public List<RESTData.AccountLeaf> GetLeafsVaults(SimpleRSAWrapper keys)
      {
        try
        {
          var list = techidhost.GetAuthedObject(keys, $"/tech/leafs/vaults", new List<RESTData.AccountLeaf>());
          var ol = from leaf in list
                   orderby leaf.Path
                   select leaf;

          return ol.ToList();
        }
        catch (Exception e)
        {
          return new List<RESTData.AccountLeaf>();
        }
      }

      // List leafs - TechCentralHost
      public List<RESTData.AccountLeaf> GetLeafsAll(SimpleRSAWrapper keys)
      {
        try
        {
          // Same ordering and empty-list fallback, for the combined leaf endpoint.
          var list = techidhost.GetAuthedObject(keys, $"/tech/leafs/all", new List<RESTData.AccountLeaf>());
          var ol = from leaf in list
                   orderby leaf.Path
                   select leaf;

          return ol.ToList();
        }
        catch (Exception e)
        {
          return new List<RESTData.AccountLeaf>();
        }
      }

      public async Task<List<RESTData.AccountLeaf>> GetLeafsAsync(SimpleRSAWrapper keys)
      {
        try
        {
          // Async counterpart of GetLeafs, with the same ordering and empty-list fallback.
          var list = await techidhost.AsyncGetAuthedObject(keys, $"/tech/leafs", new List<RESTData.AccountLeaf>());
          var ol = from leaf in list
                   orderby leaf.Path
                   select leaf;

          return ol.ToList();
        }
        catch (Exception e)
        {
          return new List<RESTData.AccountLeaf>();
        }
      }

      // TechCentralHost Account Sharing
      public RESTData.SimpleReturn PutMobileShareRequest(RESTData.MobileShareRequest msr)
      {
        // Overwrites the host's ClientGuid with the one in the request, and it is not restored.
        // Every later call on this instance, from any sub-client, then uses that client GUID. The
        // PUT itself is unsigned.
        techidhost.ClientGuid = msr.ClientGuid.ToString();
        var content = new StringContent(JSON.Serialize(msr), Encoding.UTF8, "application/json");
        var response = techidhost.Put("/tech/mobilesharerequest", content);
        return techidhost.Deserialize(response, new RESTData.SimpleDefault("PutMobileShareRequest failed to get a response."));
      }

      // TechCentralHost Account Sharing
      public RESTData.MobileShareRequest GetMobileShareRequest(SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/mobilesharerequest", new RESTData.MobileShareRequest());

      // TechCentralHost Account Sharing
      public RESTData.SimpleReturn PutMobileShareResponse(RESTData.MobileShareResponse msr, SimpleRSAWrapper keys) => techidhost.PutAuthedObject(keys, $"/tech/mobileshareresponse", msr, new RESTData.SimpleDefault("PutMobileShareResponse failed to get a response."));

      // TechCentralHost Account Sharing
      public RESTData.MobileShareResponse GetMobileShareResponse (string MSRName)
      {
        // MSRName is added only for this unsigned GET and removed right after, so later requests
        // do not send it.
        techidhost.nvc.Add("MSRName", MSRName);
        var o = techidhost.GetUnsignedObject($"/tech/mobileshareresponse", new RESTData.MobileShareResponse());
        techidhost.nvc.Remove("MSRName");
        return o;
      }

      // TechCentralHost
      public RESTData.SimpleReturn GetAllowMFAReset(SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/mfareset", new RESTData.SimpleDefault("GetAllowMFAReset request failed to get a response."));

      // CentralHost
      public RESTData.SimpleReturn PostMFASet(SimpleRSAWrapper keys) => techidhost.GetAuthedObject(keys, $"/tech/mfaset", new RESTData.SimpleDefault("PostMFASet request failed to get a response."));

      // TechCentralHost
      public RESTData.SimpleReturn ForcePasswordRotation(SimpleRSAWrapper keys, int DomainId) => techidhost.GetAuthedObject(keys, $"/tech/forcepasswordrotation/{DomainId}", new RESTData.SimpleDefault("PostForcePasswordRotation request failed to get a response."));

      //Mobile (TechCentralHost)
      public RESTData.SimpleReturn PostOneTimeShare(SimpleRSAWrapper keys,
          string username,
          string password,
          string secondfactor,
          string shareToUserName,
          string credentialType,
          string credentialName,
          string description,
          Guid credentialGuid,
          int MinutesToBeValid)
      {
        // The server's one-time-share public key is fetched unsigned on each call and not kept.
        string serverPublicKey = techidhost.Get("/tech/onetimesharekey");

        // Username, password and second factor are encrypted with that server key, so only the
        // holder of its private key can read them. Names, type, description and lifetime are sent
        // in clear.
        RSA rsa = new RSA() { PublicKey = serverPublicKey };

        var o = new RESTData.OneTimeShare
        {
          CredentialGuid = credentialGuid,
          CredentialName = credentialName,
          CredentialType = credentialType,
          LocalEncryptedPassword = rsa.EncryptS(password),
          LocalEncryptedSecondFactor = rsa.EncryptS(secondfactor),
          LocalEncryptedUserName = rsa.EncryptS(username),
          Description = description,
          ShareToUserName = shareToUserName,
          MinutesToBeValid = MinutesToBeValid
        };
        var s = JSON.Serialize(o);
        var content = new StringContent(s, Encoding.UTF8, "application/json");
        // The signature covers the exact serialised string and is carried only in the content
        // headers; no signature values are put in nvc for this PUT.
        content.Headers.Add("Signature", keys.Sign(s));
        var r = techidhost.Put("/tech/onetimeshare", content);

        return techidhost.Deserialize(r, new RESTData.SimpleDefault("PostOneTimeShare failed to get a response."));
      }
    }

    //only CentralHost
    public class Release
    {
      private TechIDHost techidhost;
      public Release (TechIDHost techidhost)
      {
        this.techidhost = techidhost;
      }

      /// <summary>
      /// Each argument is checked with its Consts validator before it goes into the path. An
      /// invalid value throws with that value in the message, and no request is made.
      /// </summary>
      public RESTData.ReleaseInformation GetLatestVersion(string product, string platform, string stability)
      {
        if (!Consts.ReleasePlatform.Valid(platform)) throw new Exception("Invalid platform (" + platform + ")");
        if (!Consts.ReleaseProduct.Valid(product)) throw new Exception("Invalid product (" + product + ")");
        if (!Consts.ReleaseStability.Valid(stability)) throw new Exception("Invalid stability (" + stability + ")");

        // The reply is deserialised into ReleaseInformation, falling back to an empty one.
        var ri = techidhost.Get($"/release/{product}/{platform}/{stability}");
        return techidhost.Deserialize(ri, new RESTData.ReleaseInformation());
      }

      //downloads the file
      public void DownloadFile(string fileUrl, string destinationPath)
      {
        // Create an HttpClient instance
        using (var httpClient = new HttpClient())
        {
          // Send a GET request to the file URL
          using (var response = httpClient.GetAsync(fileUrl).Result)
          {
            // Ensure the response is successful
            response.EnsureSuccessStatusCode();

            // Get the stream from the response content
            using (var stream = response.Content.ReadAsStreamAsync().Result)
            {
              // Create a FileStream to save the file to the destination path
              using (var fileStream = new System.IO.FileStream(destinationPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
              {
                // Copy the stream to the file stream
                stream.CopyTo(fileStream);
              }
            }
          }
        }
      }
    }
    
    //CentralHost
    public class Login
    {
      TechIDHost techidhost;

      public Login(TechIDHost techidhost)
      {
        this.techidhost = techidhost;
      }

      /// <summary>
      /// Any exception in the signed GET gives an empty list, so callers cannot tell no pending
      /// requests from a failed fetch.
      /// </summary>
      public List<RESTData.AccountInfoRequest> GetRequestList (SimpleRSAWrapper keys)
      {
        try
        {
          return techidhost.GetAuthedObject(keys, $"/login/account/info/requests", new List<RESTData.AccountInfoRequest>());
        }
        catch (Exception ex)
        {
          return new List<RESTData.AccountInfoRequest>();
        }
      }

      public async Task<List<RESTData.AccountInfoRequest>> GetRequestListAsync (SimpleRSAWrapper keys)
      {
        try
        {
          // Async counterpart, with the same empty-list fallback.
          return await techidhost.AsyncGetAuthedObject(keys, $"/login/account/info/requests", new List<RESTData.AccountInfoRequest>());
        }
        catch (Exception ex)
        {
          return new List<RESTData.AccountInfoRequest>();
        }
      }

      public RESTData.SimpleReturn PutRequestReply ( SimpleRSAWrapper keys, RESTData.AccountInfoRequest request)
      {
        try
        {
          // An unreadable reply becomes the SimpleFailure default. An exception is logged at Error
          // level and also ends in a SimpleFailure below.
          return techidhost.PutAuthedObject(keys, $"/login/account/info/response", request, new RESTData.SimpleFailure("PutRequestReply failed to get a response."));
        }
        catch (Exception ex)
        {
          RESTClient.LoggingFunction?.Invoke($"Host returned an error while handling this account request: '{ex.Message}'.", BasicLogger.LogLevels.Error);
        }

        return new RESTData.SimpleFailure("PutRequestReply failed to get a response.");
      }
    }

    // CentralHost - Elevate sub-client
    public class Elevate
    {
      TechIDHost techidhost;

      public Elevate(TechIDHost techidhost)
      {
        this.techidhost = techidhost;
      }

      // Pull all Pending elevate requests
      public List<RESTData.ElevateRequest> GetRequestList(SimpleRSAWrapper keys)
      {
        try
        {
          // Fetches only pending elevate requests; failures give an empty list, as in Login.
          return techidhost.GetAuthedObject(keys, $"/elevate/request/list/pending", new List<RESTData.ElevateRequest>());
        }
        catch (Exception ex)
        {
          return new List<RESTData.ElevateRequest>();
        }
      }

      public async Task<List<RESTData.ElevateRequest>> GetRequestListAsync(SimpleRSAWrapper keys)
      {
        try
        {
          return await techidhost.AsyncGetAuthedObject(keys, $"/elevate/request/list/pending", new List<RESTData.ElevateRequest>());
        }
        catch (Exception ex)
        {
          return new List<RESTData.ElevateRequest>();
        }
      }

      // Reply path - sends the updated request status. Mirrors the
      // Login.PutRequestReply pattern but POSTs to the elevate endpoint shape.
      public RESTData.SimpleReturn PostRequestReply(SimpleRSAWrapper keys, RESTData.ElevateRequest request)
      {
        try
        {
          // Sent as a POST with the serialised request as the signed body. Exceptions are logged
          // at Error level and become a SimpleFailure.
          return techidhost.PostAuthedObject(keys, $"/elevate/request/status", request, new RESTData.SimpleFailure("PutRequestReply failed to get a response."));
        }
        catch (Exception ex)
        {
          RESTClient.LoggingFunction?.Invoke($"Host returned an error while handling this account request: '{ex.Message}'.", BasicLogger.LogLevels.Error);
        }

        return new RESTData.SimpleFailure("PutRequestReply failed to get a response.");
      }
    }
  }
}
