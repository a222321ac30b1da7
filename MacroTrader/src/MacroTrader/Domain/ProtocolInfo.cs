namespace MacroTrader.Domain
{
    /// <summary>
    /// One queued terminal command: the JSON text, the terminal's protocol.json it is written to,
    /// and the notice shown once it is written.
    /// </summary>
    public class ProtocolInfo
    {
        public string sFilePath = "";
        public string sContent = "";
        public string sDescription = "";
    }
}
