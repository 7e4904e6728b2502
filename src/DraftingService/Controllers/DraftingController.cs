/*
 * HTTP API under api/drafting/ for listing and editing export configurations and for listing
 * drafting areas and times. Each action gets its service injected per call. The area and time
 * lists answer 404 while the data service holds no such data. A posted configuration is first read
 * as BasicExportConfiguration to learn its export type, then read again as that concrete type,
 * checked for an Id and upserted. Deletes look the export up by configuration Id.
 */
using DraftingService.Services;
using DraftingService.Shared.Export;
using DraftingService.Utils;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Swashbuckle.AspNetCore.Filters;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DraftingService.Controllers
{
    [Route("api/drafting/")]
    [ApiController]
    public class DraftingController : ControllerBase
    {
        /// <summary>
        /// Response item for GET exports; it pairs the schedule timestamps with the export's
        /// configuration.
        /// </summary>
        private class GetExportsDto
        {
            public DateTimeOffset? LastExportMoment { get; }
            public DateTimeOffset? NextExportMoment { get; }
            public IExportConfiguration Configuration { get; }

            public GetExportsDto(DateTimeOffset? lastExportMoment, DateTimeOffset? nextExportMoment, IExportConfiguration configuration)
            {
                LastExportMoment = lastExportMoment;
                NextExportMoment = nextExportMoment;
                Configuration = configuration;
            }
        }

        [Route("exports")]
        [HttpGet]
        [ProducesResponseType(typeof(GetExportsDto), 200)]
        public async Task<IActionResult> GetExports([FromServices] IDraftingConfigurationService configurationService)
        {
            // The next-moment tuple is reduced to its timestamp, dropping the time ID, and an
            // export with nothing scheduled yields null. Task.FromResult only wraps the
            // synchronous result.
            return await Task.FromResult(Ok(configurationService.Exports.Select(e => new GetExportsDto(e.LastExportMoment, e.NextExportMoment?.nextMoment, e.Configuration)))).ConfigureAwait(false);
        }

        private class NameAndIdDto
        {
            public string Name { get; }
            public long Id { get; }

            public NameAndIdDto(string name, long id)
            {
                Name = name;
                Id = id;
            }
        }

        [Route("areas")]
        [HttpGet]
        [ProducesResponseType(typeof(System.Collections.Generic.IEnumerable<NameAndIdDto>), 200)]
        public async Task<IActionResult> GetAreas([FromServices] IDraftingDataService draftingDataService)
        {
            // A null DraftingData and a null Areas list both give 404.
            if (draftingDataService.DraftingData?.Areas == null) {
                return NotFound();
            }

            return await Task.FromResult(Ok(draftingDataService.DraftingData.Areas.Select(e => new NameAndIdDto(e.Name, e.Id)))).ConfigureAwait(false);
        }

        [Route("times")]
        [HttpGet]
        [ProducesResponseType(typeof(System.Collections.Generic.IEnumerable<NameAndIdDto>), 200)]
        public async Task<IActionResult> GetTimes([FromServices] IDraftingDataService draftingDataService)
        {
            // Same rule as for areas: no data or no times list gives 404.
            if (draftingDataService.DraftingData?.Times == null) {
                return NotFound();
            }

            return await Task.FromResult(Ok(draftingDataService.DraftingData.Times.Select(e => new NameAndIdDto(e.Name, e.Id)))).ConfigureAwait(false);
        }

        /// <summary>
        /// Swagger example body for the configuration POST: one left direction and one time entry.
        /// </summary>
        private class ProtrackG3ExportConfigurationExample : IExamplesProvider<ProtrackG3ExportConfiguration>
        {
            public ProtrackG3ExportConfiguration GetExamples()
            {
                return new ProtrackG3ExportConfiguration { Left = new BaseExportDirectionConfiguration { AreaId = 42 }, Times = new[] { new ProtrackG3ExportTimeConfiguration { MilkingSession = ProtrackG3MilkingSession.Both, TimeId = 42 } } };
            }
        }

        [Route("exports/configurations")]
        [SwaggerRequestExample(typeof(BasicExportConfiguration), typeof(ProtrackG3ExportConfigurationExample))]
        [ProducesResponseType(typeof(BasicExportConfiguration), 200)]
        [HttpPost]
        public IActionResult UpsertExport([FromServices] IDraftingConfigurationService configurationService, [FromBody] JObject document)
        {
            var basicConfig = document.ToObject<BasicExportConfiguration>();
            // An unknown export type maps to null and is answered with 422.
            var type = ExportTypeHelper.GetActualExportConfigurationType(basicConfig.ExportType);
            if (type == null)
            {
                return UnprocessableEntity();
            }
            // Reading the whole JSON again as the concrete type keeps the fields that
            // BasicExportConfiguration does not have.
            var specificConfig = (IExportConfiguration)document.ToObject(type)!;
            // A configuration without an Id is refused with 422, so the client supplies the Id
            // that later updates and deletes rely on.
            if (specificConfig.Id == Guid.Empty)
            {
                return UnprocessableEntity();
            }
            configurationService.UpsertConfiguration(specificConfig);

            return Ok(specificConfig);
        }

        [Route("exports/configurations/{id}")]
        [HttpDelete]
        public IActionResult DeleteExport([FromServices] IDraftingConfigurationService configurationService, Guid id)
        {
            // Matches on configuration Id among the currently loaded exports and answers 404 when
            // none has it.
            var export = configurationService.Exports.FirstOrDefault(c => c.Configuration.Id == id);
            if (export == null)
            {
                return NotFound();
            }
            configurationService.DeleteConfiguration(export.Configuration);

            return Ok();
        }
    }
}
