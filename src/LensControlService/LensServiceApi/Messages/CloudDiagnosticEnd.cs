/*
 * Message with no fields of its own, so only its type carries meaning.
 */
namespace LensControlService.LensServiceApi.Messages;

public record CloudDiagnosticEnd : LensClientApiMessage
{ }
