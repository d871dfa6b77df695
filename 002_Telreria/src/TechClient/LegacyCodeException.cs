/*
 * An exception type whose three constructors forward an optional message and inner exception to
 * Exception.
 */
namespace Telreria.TechClient;

internal class LegacyCodeException : Exception
{
    public LegacyCodeException() 
    { }
    
    public LegacyCodeException(string message) 
        : base(message)
    { }
    
    public LegacyCodeException(string message, Exception innerException) 
        : base(message, innerException)
    { }
}
