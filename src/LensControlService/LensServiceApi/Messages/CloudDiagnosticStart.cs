/*
 * Empty message whose type alone conveys its meaning to the receiver.
 */
namespace LensControlService.LensServiceApi.Messages;

public record CloudDiagnosticStart : LensClientApiMessage
{ }
