/*
 * Holds the profile fields, the TOTP secret and removal code, three Guid-keyed lock tables and the
 * RSA key ring that KeysAES serializes to JSON and encrypts. The ring is kept newest first: AddKey
 * inserts at the front, and SortKeys orders by acquisition time, descending. Lookups match a key
 * on name or id, and PrimaryKey is the first key named "Tech" or with an empty id.
 */
using System.Security.Cryptography;

namespace Telreria.TechClient
{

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

        public List<TelreriaRSAKey> KeyRing = new();

        public Dictionary<Guid, bool> ManagedAccountLocks = new();
        public Dictionary<Guid, bool> TechPasswordLocks = new();
        public Dictionary<Guid, bool> VaultPasswordLocks = new();


        public UserData()
        {
        }

        public UserData(List<TelreriaRSAKey> oldKeyRing)
        {
            this.CopyKeys(oldKeyRing);
        }

        public void ClearKeyRing()
        {
            KeyRing.Clear();
        }

        public bool AddKey(RSA newKey, string Name, string Id)
        {
            if ((newKey.PrivateKey == null) || (newKey.PrivateKey == System.String.Empty))
            {
                return false;
            }

            // Only an exact match of name, id and private key counts as a duplicate; the same key
            // under another name or id is added again.
            bool alreadyHasKeyWithNameAndId = KeyRing.Any(keyInRing => (keyInRing.Name == Name) && (keyInRing.Id == Id) && (keyInRing.Private == newKey.PrivateKey));
            if (alreadyHasKeyWithNameAndId)
            {
                return false;
            }
            else
            {
                KeyRing.Insert(0, new TelreriaRSAKey { Name = Name, Id = Id, Key = newKey, AcquiredDateTime = DateTime.Now });
                return true;
            }
        }

        public void CopyKeys(List<TelreriaRSAKey> oldKeyRing)
        {
            // Appended keys are sorted, then those with blank private keys are removed; repeated
            // keys are kept.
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
            KeyRing.Sort((TelreriaRSAKey x, TelreriaRSAKey y) =>
            {
                return -1 * x.AcquiredDateTime.CompareTo(y.AcquiredDateTime);
            });
        }

        public void CleanKeys()
        {
            KeyRing.RemoveAll((TelreriaRSAKey x) =>
            {
                return x.Private == "";
            });
        }

        public List<TelreriaRSAKey> GetKeys(string Name, string Id)
        {
            var foundKeys = KeyRing.FindAll((k) =>
            {
                // A name match or an id match is enough: with Name "Tech" and Id "", any key with
                // an empty id matches too, whatever its name.
                return (k.Name == Name) || (k.Id == Id);
            });
            return foundKeys;
        }

        public TelreriaRSAKey? GetKey(string Name, string Id)
        {
            return GetKeys(Name, Id).FirstOrDefault();
        }

        public bool HasKey(string Name, string Id = "")
        {
            return KeyRing.Any((k) =>
            {
                // Unlike GetKeys, an empty id never matches here, so only the name counts.
                return (k.Name == Name) || ((Id != "") && (k.Id == Id));
            });
        }

        public TelreriaRSAKey? PrimaryKey
        {
            get
            {
                return this.GetKey("Tech", "");
            }
        }

        public void ClearTOTP()
        {
            TOTPSecret = "";
            TOTPRemovalCode = "";
        }

        public string ExportWithPublicKey(string PublicKey)
        {
            var pkey = new RSA()
            {
                PublicKey = PublicKey
            };
            // Serializes everything, private keys and TOTP data included, and encrypts the result
            // with an RSA object that holds only the given public key.
            return pkey.EncryptS(JSON.Serialize(this));
        }

    }
}
