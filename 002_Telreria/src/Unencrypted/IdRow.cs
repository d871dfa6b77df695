namespace Telreria.Unencrypted
{
    /// <summary>
    /// Base for rows that expose an integer key through Id.
    /// </summary>
    public abstract class IdRow
    {
        public abstract int Id { get; }
    }
}
