/*
 * Result type that carries only a message string.
 */
namespace wsShared.Models;

public class OperationResult
{
    public string Message { get; set; }
}
