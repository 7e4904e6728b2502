/*
 * Exposes the authentication service over HTTP under api/auth. One endpoint returns the
 * application identifier, and the login route takes POST to sign in, GET to read the signed-in
 * account and DELETE to sign out. Login state comes from awaiting the first value of the service's
 * IsUserLoggedIn observable. Account details come from the service's current-user properties, not
 * from the request.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DraftingService.Services;
using DraftingService.Shared.Models;

namespace DraftingService.Controllers {
    [Route("api/auth")]
    [ApiController]
    public class AuthenticationController : ControllerBase {
        private readonly IAuthenticationService _authenticationService;
        
        public AuthenticationController(IAuthenticationService authenticationService) {
            _authenticationService = authenticationService;
        }

        [Route("applicationIdentifier")]
        [HttpGet]
        public IActionResult GetApplicationIdentifier() {
            return Ok(new AuthApplicationIdentifierResponse {
                ApplicationIdentifier = _authenticationService.ApplicationIdentifier
            });
        }

        [Route("login")]
        [HttpPost]
        public async Task<IActionResult> PostLoginAsync(AuthLoginDto dto) {
            // Only the first value the observable produces is used. A login attempt while one is
            // active gets 400 before the service is called.
            var isLoggedIn = await _authenticationService.IsUserLoggedIn.FirstAsync();

            if (isLoggedIn)
                return BadRequest();

            try {
                await _authenticationService.LoginAsync(dto.MasterUsername, dto.CompanyAccountNumber);

                // Returns the values the service holds after LoginAsync, not the submitted fields.
                return Ok(new AuthLoginDto {
                    MasterUsername = _authenticationService.CurrentMasterUsername,
                    CompanyAccountNumber = _authenticationService.CurrentCompanyAccountNumber
                });
            }
            catch (Exception ex) {
                // Any exception from the service becomes a problem-details response, status 500 by
                // default, with the exception message as its detail.
                return Problem(ex.Message);
            }
        }

        [Route("login")]
        [HttpGet]
        public async Task<IActionResult> GetLoginAsync() {
            var isLoggedIn = await _authenticationService.IsUserLoggedIn.FirstAsync();

            if(isLoggedIn == false)
                return NotFound();

            return Ok(new AuthLoginDto {
                MasterUsername = _authenticationService.CurrentMasterUsername,
                CompanyAccountNumber = _authenticationService.CurrentCompanyAccountNumber
            });
        }

        [Route("login")]
        [HttpDelete]
        public async Task<IActionResult> DeleteLogin() {
            await _authenticationService.Logout();
            return Ok();
        }
    }
}
