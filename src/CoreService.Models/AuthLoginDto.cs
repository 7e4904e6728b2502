namespace CoreService.Models
{
    /// <summary>
    /// Body of CoreService POST /api/auth/login: master account + linked company account.
    /// </summary>
    public class AuthLoginDto
    {
        /// <summary>
        /// Also the body returned by GET /auth/login, which ReloadAsync reads.
        /// </summary>
        public string MasterUsername { get; set; }
        public string CompanyAccountNumber { get; set; }
    }
}
