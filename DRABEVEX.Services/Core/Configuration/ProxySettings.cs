namespace DRABEVEX.Services.Core.Configuration
{
    /// <summary>
    /// The proxy the program's requests go through, shared by the whole program.
    /// </summary>
    public class ProxySettings
    {
        public static ProxySettings Instance { get; } = new ProxySettings();

        public bool IsProxyAttached { get; set; }
        public string ProxyAddress { get; set; }
        public int ProxyPort { get; set; }
        public bool IsProxyPasswordRequired { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
    }
}
