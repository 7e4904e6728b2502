/*
 * Read-only settings API. GET api/settings/ lists the keys from the settings repository, and GET
 * api/settings/{key} returns one setting converted to a JSON token.
 */
using DraftingService.Data;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace DraftingService.Controllers
{
    [Route("api/settings/")]
    [ApiController]
    public class SettingsController : ControllerBase
    {
        [Route("")]
        [HttpGet]
        public IActionResult GetKeys([FromServices] ISettingsRepository settingsRepository)
        {
            return Ok(settingsRepository.GetKeys());
        }

        [Route("{key}")]
        [HttpGet]
        public IActionResult GetSetting([FromServices] ISettingsRepository settingsRepository, string key)
        {
            // The setting's stored object is converted to a JToken before it is returned.
            return Ok(JToken.FromObject(settingsRepository.GetSetting(key)));
        }
    }
}
