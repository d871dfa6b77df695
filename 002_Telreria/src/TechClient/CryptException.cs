/*
 * Raised by KeysAES when no key in the ring can decrypt, or encrypt, the requested data.
 */
namespace Telreria.TechClient;

internal class CryptException : Exception
{
    public CryptException() 
    { }
    
    public CryptException(string message) 
        : base(message)
    { }
    
    public CryptException(string message, Exception innerException) 
        : base(message, innerException)
    { }
}
