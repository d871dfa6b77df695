/*
 * Holds a tech's profile data: AuthResult carries login inputs and their outcome, TelreriaRSAKey
 * pairs an RSA object with a name, id and acquisition time, and UserData keeps contact fields,
 * TOTP values, per-Guid lock flags and a key ring. The ring is kept newest first, so lookups that
 * take the first match get the most recent key.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using OtpNet;
using Telreria.TechClient;

namespace Telreria.TechClient;

public class AuthResult
{
    public string Password;
    public string SecondFactorCode;
    public bool Verified;

    public bool IsResetting;
    public bool IsMFARemoval;
    public bool PassPhraseSkipped;
    public bool MFASkipped;
}

public class TelreriaRSAKey
{
    public string Name = "";
    public string Id = "";
    /// <summary>
    /// Excluded from System.Text.Json output; the Private and Public properties below read and
    /// write the key strings through this object instead.
    /// </summary>
    [JsonIgnore] public RSA Key;
    public DateTime AcquiredDateTime;

    public TelreriaRSAKey()
    {
        // Key must exist before the Private and Public setters run, which is why the other
        // constructors chain to this one.
        Key = new RSA();
    }

    public TelreriaRSAKey(string privateKey, string publicKey) : this()
    {
        Private = privateKey;
        Public = publicKey;
    }

    public TelreriaRSAKey(RSA key) : this(key.PrivateKey, key.PublicKey)
    {}

    public TelreriaRSAKey(RSA key, string name, string id, DateTime acquiredDateTime) : this(key)
    {
        Name = name;
        Id = id;
        AcquiredDateTime = acquiredDateTime;
    }

    public string Private
    {
        get { return Key.PrivateKey; }
        set { Key.PrivateKey = value; }
    }

    public string Public
    {
        get { return Key.PublicKey; }
        set { Key.PublicKey = value; }
    }

    public string KeyType => "RSA";
}

public class UserData
{
    public string ClientGuid = "";
    public string TechName = "";
    public string FirstName = "";
    public string LastName = "";
    public string Email = "";
    public string Phone = "";

    public string TOTPSecret = "";
    public string TOTPRemovalCode = "";

    public List<TelreriaRSAKey> KeyRing = new List<TelreriaRSAKey>();

    public Dictionary<Guid, bool> ManagedAccountLocks = new Dictionary<Guid, bool>();
    public Dictionary<Guid, bool> TechPasswordLocks = new Dictionary<Guid, bool>();
    public Dictionary<Guid, bool> VaultPasswordLocks = new Dictionary<Guid, bool>();

    public UserData()
    {
    }

    public UserData(List<TelreriaRSAKey> oldKeyRing)
    {
        CopyKeys(oldKeyRing);
    }

    public void ClearKeyRing()
    {
        KeyRing.Clear();
    }

    public bool AddKey(string newKeyString, string Name, string Id)
    {
        return AddKey(new RSA(newKeyString), Name, Id);
    }

    public bool AddKey(RSA newKey, string Name, string Id)
    {
        // A key without private material is rejected and false is returned.
        if (newKey.PrivateKey == null || newKey.PrivateKey == string.Empty)
        {
            return false;
        }

        // A duplicate needs the same name, id and private key; a different private key under an
        // existing name and id is added alongside the old one.
        bool alreadyExists = KeyRing.Any(keyInRing => (keyInRing.Name == Name) &&
                                                      (keyInRing.Id == Id) &&
                                                      (keyInRing.Private == newKey.PrivateKey));
        if (alreadyExists)
        {
            return false;
        }

        // Index 0 keeps the newest key first, matching SortKeys, so GetKey and PrimaryKey return
        // it ahead of older entries.
        KeyRing.Insert(0, new TelreriaRSAKey() { Name=Name, Id=Id, Key=newKey, AcquiredDateTime = DateTime.Now });
        return true;
    }

    public void CopyKeys(List<TelreriaRSAKey> oldKeyRing)
    {
        // AddRange appends without a duplicate check; the ring is then ordered and stripped of
        // empty private keys.
        KeyRing.AddRange(oldKeyRing);
        SortKeys();
        CleanKeys();
    }

    public void CopyKeys(UserData userDataIn)
    {
        CopyKeys(userDataIn.KeyRing);
    }

    public void SortKeys()
    {
        // Negating the comparison sorts descending: a key acquired on a later day comes before one
        // acquired earlier.
        KeyRing.Sort((x, y) => -(x.AcquiredDateTime.CompareTo(y.AcquiredDateTime)));
    }

    public void CleanKeys()
    {
        KeyRing.RemoveAll(x => x.Private == "");
    }

    public List<TelreriaRSAKey> GetKeys(string Name, string Id)
    {
        // Matches on name or id, not both: GetKeys("Tech", "") returns keys named Tech together
        // with every key whose Id is empty.
        return KeyRing.FindAll(k => (k.Name == Name) || (k.Id == Id));
    }

    public TelreriaRSAKey GetKey(string Name, string Id)
    {
        return GetKeys(Name, Id).FirstOrDefault();
    }

    public bool HasKey(string Name, string Id = "")
    {
        // Unlike GetKeys, an empty Id is ignored here, so only the name is compared.
        return KeyRing.Any(k => (k.Name == Name) || ((Id != "") && (k.Id == Id)));
    }

    public bool HasExactKey(string privateKey, string Name, string Id = "")
    {
        return KeyRing.Any(k => (k.Name == Name) && (k.Id == Id) && (k.Key.PrivateKey == privateKey));
    }

    public bool ReplaceKey(string Name, string Id, string privateKey)
    {
        if (string.IsNullOrEmpty(privateKey))
        {
            return false;
        }

        // An identical key already present counts as success with no change; otherwise every entry
        // with this name and id is removed and AddKey's result is returned.
        if (KeyRing.Any(k => (k.Name == Name) && (k.Id == Id) && (k.Key.PrivateKey == privateKey)))
        {
            return true;
        }

        KeyRing.RemoveAll(k => (k.Name == Name) && (k.Id == Id));
        return AddKey(privateKey, Name, Id);
    }

    /// <summary>
    /// The first ring entry named Tech or having an empty Id; null when there is none.
    /// </summary>
    public TelreriaRSAKey? PrimaryKey => GetKey("Tech", "");

    public void ClearTOTP()
    {
        TOTPSecret = "";
        TOTPRemovalCode = "";
    }

    public string ExportWithPublicKey(string PublicKey)
    {
        // The serialized profile is encrypted by an RSA object holding only the supplied public
        // key.
        return new RSA() { PublicKey = PublicKey }.EncryptS(JSON.Serialize(this));
    }
}
