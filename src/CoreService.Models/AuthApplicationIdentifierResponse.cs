namespace CoreService.Models
{
    /// <summary>
    /// Correspond au contrat minimal JSON de CoreService POST /api/auth/application-identifier.
    /// Les autres propriétés de la réponse HTTP sont ignorées (désérialisation partielle).
    /// </summary>
    public class AuthApplicationIdentifierResponse
    {
        public string ApplicationIdentifier { get; set; }
    }
}
