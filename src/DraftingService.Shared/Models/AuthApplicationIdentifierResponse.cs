/*
 * Carries a single application identifier string for authentication responses.
 */
namespace DraftingService.Shared.Models
{
    public class AuthApplicationIdentifierResponse
    {
        public string ApplicationIdentifier { get; set; }
    }
}
