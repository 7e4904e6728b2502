/*
 * Liveness endpoint: GET api/running answers 200 with an empty body whenever the service is
 * handling requests.
 */
using Microsoft.AspNetCore.Mvc;

namespace DraftingService.Controllers
{
    [Route("api/")]
    [ApiController]
    public class ServiceController : ControllerBase
    {
        [Route("running")]
        [HttpGet]
        public IActionResult GetRunning()
        {
            return Ok();
        }
    }
}
