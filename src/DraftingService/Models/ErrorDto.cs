/*
 * Carries an error message together with a separate exception message.
 */
namespace DraftingService.Models
{
    public class ErrorDto
    {
        public string Message { get; set; }
        public string ExceptionMessage { get; set; }
    }
}
