/*
 * Shared constants naming an API key value and the header that carries it.
 */
namespace FlexNetWatcher
{
    public class GTSecurityConsts
    {
        public const string SignalRApiKey = "<SIGNALR_API_KEY>";
        public const string ApiKeyHeaderName = "X-GT-ApiKey";
    }
}
