/*
 * Shared request fields that the auth filter reads and the validation filter checks; the
 * empty-string defaults mean an omitted string field fails [Required].
 */
using System.ComponentModel.DataAnnotations;

namespace wsShared.Models;

public class BaseRequest
{
    [Required(ErrorMessage = "FacIdentifier is required")]
    public string FacIdentifier {get; set; } = string.Empty;
    
    [Required(ErrorMessage = "UserName is required")]
    public string UserName {get; set; } = string.Empty;
    
    [Required(ErrorMessage = "fromClient is required")]
    public string fromClient { get; set; } = string.Empty;
    
    [Required(ErrorMessage = "SessionId is required")]
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// An int is never null, so [Required] accepts any value here, and an omitted DestinationStore
    /// stays -1.
    /// </summary>
    [Required(ErrorMessage = "DestinationStore is required")]
    public int DestinationStore { get; set; } = -1;
}
