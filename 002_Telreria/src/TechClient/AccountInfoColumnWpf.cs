namespace Telreria.TechClient
{
    /// <summary>
    /// The grid column an AccountInfoColumn sorts and stores options for.
    /// </summary>
    public partial class AccountInfoColumn<T>
    {
        public DataGridColumn column;
    }
}
