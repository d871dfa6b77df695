/*
 * An exception type whose three constructors pass an optional message and an optional inner
 * exception straight to Exception.
 */
namespace Telreria.TechClient;

internal class InvalidCredentialsException : Exception
{
    public InvalidCredentialsException() 
    { }
    
    public InvalidCredentialsException(string message) 
        : base(message)
    { }
    
    public InvalidCredentialsException(string message, Exception innerException) 
        : base(message, innerException)
    { }
}
