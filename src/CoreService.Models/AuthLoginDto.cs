namespace CoreService.Models
{
    /// <summary>
    /// Corps de POST /api/auth/application-identifier : compte maître + compte entreprise liés.
    /// </summary>
    public class AuthLoginDto
    {
        public string MasterUsername { get; set; }
        public string CompanyAccountNumber { get; set; }
    }
}
