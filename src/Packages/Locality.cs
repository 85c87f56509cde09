namespace Quavavo.Britetix.Packages
{
    /// <summary>Woher ein Paket stammt; die niedrigere Lokalität wird bevorzugt.</summary>
    public enum Locality
    {
        /// <summary>
        /// Value 0, so it sorts first; the lower locality is preferred.
        /// </summary>
        Local,
        Http,
    }
}
