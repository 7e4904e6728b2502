namespace CoreService.Models
{
    /// <summary>
    /// The minimal JSON contract of CoreService GET /api/auth/applicationIdentifier.
    /// Other properties of the HTTP response are ignored (partial deserialisation).
    /// </summary>
    public class AuthApplicationIdentifierResponse
    {
        /// <summary>
        /// Read by ReloadAsync and pushed to the ApplicationIdentifier observable.
        /// </summary>
        public string ApplicationIdentifier { get; set; }
    }
}
