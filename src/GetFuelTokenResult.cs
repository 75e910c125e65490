/*
 * Deserialization target for the fuel-token exchange reply; JSON keys are matched to these
 * properties by name, so success and error replies fill the same type.
 */
namespace Clients.Kraken
{
    public class GetFuelTokenResult
    {
        public string AccessToken { get; set; }
        public long Expires { get; set; }
        public string[] Scopes { get; set; }
        public string ErrorMessage { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
    }
}
