/*
 * Carries a master username and company account number for login.
 */
namespace DraftingService.Shared.Models
{
    public class AuthLoginDto
    {
        public string MasterUsername { get; set; }
        public string CompanyAccountNumber { get; set; }
    }

}
