/*
 * Thrown by KeysAES.Load when an upgraded legacy profile fails to save, and rethrown there instead
 * of becoming false.
 */
namespace Telreria.TechClient;

internal class KeyUpgradeException : Exception
{
    public KeyUpgradeException() 
    { }
    
    public KeyUpgradeException(string message) 
        : base(message)
    { }
    
    public KeyUpgradeException(string message, Exception innerException) 
        : base(message, innerException)
    { }
}
