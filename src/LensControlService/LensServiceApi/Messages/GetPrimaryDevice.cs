/*
 * Message that adds no fields to its base message type.
 */
namespace LensControlService.LensServiceApi.Messages;

public record GetPrimaryDevice : LensClientApiMessage;
