/*
 * Wraps an RSA key with a name, an id and the time it was acquired, as stored in UserData's key
 * ring. The Private and Public properties pass straight through to the RSA object, so it must
 * exist before either is set. The parameterless constructor creates it, and every other
 * constructor chains to it.
 */
using System.Text.Json.Serialization;

namespace Telreria.TechClient
{
    public class TelreriaRSAKey
    {
        public DateTime AcquiredDateTime;

        /// <summary>
        /// Excluded from JSON; the key's contents are saved and restored through Private and Public
        /// instead, whose setters fill the RSA object the constructor made.
        /// </summary>
        [JsonIgnore]
        public RSA Key;

        public string Private
        {
            get
            {
                return Key.PrivateKey;
            }
            set
            {
                Key.PrivateKey = value;
            }
        }

        public string Public
        {
            get
            {
                return Key.PublicKey;
            }
            set
            {
                Key.PublicKey = value;
            }
        }

        public string KeyType
        {
            get
            {
                return "RSA";
            }
        }


        public string Name = "";

        public string Id = "";

        public TelreriaRSAKey()
        {
            this.Key = new RSA();
        }

        public TelreriaRSAKey(string privateKey, string publicKey) : this()
        {
            this.Private = privateKey;
            this.Public = publicKey;
        }

        public TelreriaRSAKey(RSA key) : this(key.PrivateKey, key.PublicKey)
        {
        }

        public TelreriaRSAKey(RSA key, string name, string id, DateTime acquiredDateTime) : this(key)
        {
            this.Name = name;
            this.Id = id;
            this.AcquiredDateTime = acquiredDateTime;
        }
    }
}
