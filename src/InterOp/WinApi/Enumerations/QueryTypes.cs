namespace taltaTro.Hurricane.Net.InterOp.WinApi.Enumerations
{
    /// <summary>
    /// DNS record types.
    /// </summary>
    public enum QueryTypes
    {
        /// <summary>
        /// Mail exchange record.
        /// </summary>
        MX = 15
    }
}
