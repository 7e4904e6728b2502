/*
 * Drives login through the DraftingService's HTTP API against the CoreService state held by the
 * shared StandInsFixture. It checks that a login is echoed back, a second login is refused, the
 * login and application identifier can be read, and DELETE ends the login. Each test first logs
 * the CoreService out so that a login left by another test in the collection does not carry over.
 * An empty username must come back as a 500 response whose JSON body carries the CoreService's
 * message under "detail".
 */
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraftingService.Tests
{
    [Collection("StandIns")]
    public class AuthenticationTests
    {
        private const string Farmer = "{\"masterUsername\":\"farmer\",\"companyAccountNumber\":\"42\"}";
        private readonly StandInsFixture _standIns;

        public AuthenticationTests(StandInsFixture standIns)
        {
            _standIns = standIns;
        }

        [Fact]
        public async Task Login_through_CoreService_is_shown_refused_twice_and_ended()
        {
            await _standIns.CoreService.Logout();
            using var factory = new DraftingServiceFactory();
            var client = factory.CreateClient();
            // GET returns 404 while nobody is logged in, so waiting for it makes sure the service
            // has seen the logout before the login below is posted.
            Assert.True(await Eventually.True(async () => (await client.GetAsync("/api/auth/login")).StatusCode == HttpStatusCode.NotFound));

            var login = await factory.PostJson("/api/auth/login", Farmer);
            // Posted while the first login is still active, which is why the assertion below
            // expects 400.
            var again = await factory.PostJson("/api/auth/login", Farmer);
            var shown = JObject.Parse(await client.GetStringAsync("/api/auth/login"));
            var identifier = JObject.Parse(await client.GetStringAsync("/api/auth/applicationIdentifier"));
            var logout = await client.DeleteAsync("/api/auth/login");

            Assert.Equal("farmer", (string)JObject.Parse(await login.Content.ReadAsStringAsync())["masterUsername"]);
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Equal("42", (string)shown["companyAccountNumber"]);
            Assert.Equal(_standIns.CoreService.ApplicationIdentifier, (string)identifier["applicationIdentifier"]);
            Assert.Equal(HttpStatusCode.OK, logout.StatusCode);
            Assert.False(_standIns.CoreService.UserIsLoggedIn);
            // The same 404 must come back after the logout; it is polled rather than checked once,
            // because the service may not see the logout at once.
            Assert.True(await Eventually.True(async () => (await client.GetAsync("/api/auth/login")).StatusCode == HttpStatusCode.NotFound));
        }

        [Fact]
        public async Task Login_refused_by_CoreService_is_a_problem_with_its_detail()
        {
            await _standIns.CoreService.Logout();
            using var factory = new DraftingServiceFactory();
            // Starts the host before the post; the returned client is not needed, since PostJson
            // makes its own.
            factory.CreateClient();

            var response = await factory.PostJson("/api/auth/login", "{\"masterUsername\":\"\",\"companyAccountNumber\":\"42\"}");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("MasterUsername must not be empty", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["detail"]);
            Assert.False(_standIns.CoreService.UserIsLoggedIn);
        }
    }
}
