/*
 * Pairs a TransCmd command type with a string data payload.
 */
namespace GalriVik
{
    public class IcsMsg
    {
        public TransCmd.TransCmdType type { get; set; }
        public string data { get; set; }
    }
}
