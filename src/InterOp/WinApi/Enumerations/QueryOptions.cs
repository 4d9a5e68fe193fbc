namespace taltaTro.Hurricane.Net.InterOp.WinApi.Enumerations
{
    /// <summary>
    /// DNS query options.
    /// </summary>
    public enum QueryOptions
    {
        /// <summary>
        /// Standard query.
        /// </summary>
        StandardQuery = 0
    }
}
