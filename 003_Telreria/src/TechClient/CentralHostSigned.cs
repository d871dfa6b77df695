/*
 * Wraps the base client's HTTP verbs with request signing and error handling. Each synchronous
 * wrapper clears the last recorded exception, signs, sends, removes the signature values from nvc
 * and rethrows anything the base client recorded. The Object and JSON variants turn the reply into
 * T through JSON.TryDeserialize, giving it a value supplied by the caller. A request without a
 * body is signed over the time and endpoint; a request with a body is signed over the JSON text
 * itself. GetUnsigned strips any leftover signature before sending.
 */
using Telreria;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telreria.TechClient
{
    public partial class CentralHost : RESTClient
    {
        public string Send(SimpleRSAWrapper keys, string address, string jsonContent, HttpMethod method = null)
        {
            HttpContent httpContent = null;
            // A null or empty body means there is nothing to sign, so the time and path are signed
            // instead. Otherwise the exact JSON string used to build the content is signed.
            if (string.IsNullOrEmpty(jsonContent))
            {
                SignTheTime(address, keys);
            }
            else
            {
                httpContent = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");
                SignData(jsonContent, keys, httpContent);
            }
            // Unlike the wrappers below, this neither removes the signature nor checks the
            // recorded exception, so Signature (and Time, on the bodiless path) stay in nvc until
            // another call replaces or removes them.
            return SendConnected(address, httpContent, null, method);
        }

        public T GetAuthedObject<T>(SimpleRSAWrapper keys, string address, T defaultValue)
        {
            // The caller's defaultValue is passed to JSON.TryDeserialize along with the raw reply
            // text.
            return JSON.TryDeserialize(GetAuthed(keys, address), defaultValue);
        }

        public string GetAuthed(SimpleRSAWrapper keys, string address)
        {
            ClearLastException();

            string returnStr;
            // Signing must come before the Get so that the values are in nvc when the request goes
            // out. Removing them afterwards keeps later unsigned requests on this instance from
            // carrying them.
            SignTheTime(address, keys);
            returnStr = Get(address);
            RemoveSignature();

            ThrowIfLastException();
            return returnStr;
        }

        public T GetObjectUnsigned<T>(string address, T defaultValue)
        {
            return JSON.TryDeserialize(GetUnsigned(address), defaultValue);
        }

        public string GetUnsigned(string address)
        {
            ClearLastException();
            string returnStr;
            // Clears any Signature or Time left by an earlier call, such as Send, so this request
            // goes out without them.
            RemoveSignature();
            returnStr = Get(address);
            ThrowIfLastException();
            return returnStr;
        }

        public async Task<T> AsyncGetAuthedObject<T>(SimpleRSAWrapper keys, string address, T defaultValue)
        {
            return JSON.TryDeserialize(await AsyncGetAuthed(keys, address), defaultValue);
        }

        public async Task<string> AsyncGetAuthed(SimpleRSAWrapper keys, string address)
        {
            // This does not clear or rethrow the base client's recorded exception. The signature
            // stays in the shared nvc across the await and is removed only after the response
            // arrives.
            SignTheTime(address, keys);
            var returnStr = await AsyncGet(address);
            RemoveSignature();
            return returnStr;
        }

        public T DeleteAuthedObject<T>(SimpleRSAWrapper keys, string address, T defaultValue)
        {
            return JSON.TryDeserialize(DeleteAuthed(keys, address), defaultValue);
        }

        public string DeleteAuthed(SimpleRSAWrapper keys, string address)
        {
            ClearLastException();
            string returnStr;
            SignTheTime(address, keys);
            // Signed DELETE with no body, so the signature covers the time and this path.
            returnStr = Delete(address);
            RemoveSignature();
            ThrowIfLastException();
            return returnStr;
        }

        public T PutAuthedObject<T>(SimpleRSAWrapper keys, string address, object objContent, T defaultValue)
        {
            // The object is serialized first, so a non-null object normally takes the body-signing
            // branch of PutAuthed.
            return JSON.TryDeserialize(PutAuthed(keys, address, JSON.Serialize(objContent)), defaultValue);
        }

        public T PutAuthedJSON<T>(SimpleRSAWrapper keys, string address, string jsonContent, T defaultValue)
        {
            return JSON.TryDeserialize(PutAuthed(keys, address, jsonContent), defaultValue);
        }

        public string PutAuthed(SimpleRSAWrapper keys, string address, string jsonContent)
        {
            ClearLastException();
            string returnStr;
            HttpContent content = null;
            // Usage posts pass a null JSON string through PutAuthedJSON and land here, signing the
            // time and address instead of a body.
            if (string.IsNullOrEmpty(jsonContent))
            {
                SignTheTime(address, keys);
            }
            else
            {
                content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");
                SignData(jsonContent, keys, content);
            }
            // Sent with the signing values in nvc; on the body path, the signature is also on the
            // content headers.
            returnStr = Put(address, content);
            RemoveSignature();
            ThrowIfLastException();
            return returnStr;
        }

        public T PostAuthedObject<T>(SimpleRSAWrapper keys, string address, object objContent, T defaultValue)
        {
            return JSON.TryDeserialize(PostAuthed(keys, address, JSON.Serialize(objContent)), defaultValue);
        }

        public T PostAuthedJSON<T>(SimpleRSAWrapper keys, string address, string jsonContent, T defaultValue)
        {
            return JSON.TryDeserialize(PostAuthed(keys, address, jsonContent), defaultValue);
        }

        public string PostAuthed(SimpleRSAWrapper keys, string address, string jsonContent)
        {
            ClearLastException();
            string returnStr;
            HttpContent content = null;
            // Same branch as PutAuthed: sign the time and path for an empty body, otherwise sign
            // the JSON text.
            if (string.IsNullOrEmpty(jsonContent))
            {
                SignTheTime(address, keys);
            }
            else
            {
                content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");
                SignData(jsonContent, keys, content);
            }
            // RemoveSignature runs only after Post returns, so the values are present for exactly
            // this request.
            returnStr = Post(address, content);
            RemoveSignature();
            ThrowIfLastException();
            return returnStr;
        }
    }
}
