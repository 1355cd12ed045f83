namespace ApiSup.Models
{
    public static class LabelSetup
    {
        public const string LabelNameNoSpace = "TrackingDesk";

        /// <summary>
        /// The HttpListener prefix that the browser extensions connect to.
        /// </summary>
        public const string ExtensionEndpoint = "http://localhost:47811/";
    }

    public class ReviverConfiguration
    {
        public string ExpirationDate { get; set; }
    }
}
