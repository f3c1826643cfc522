/*
 * Declares a class with no fields, properties or methods.
 */
namespace LensControlService.DfuValidation;

public class LDRegistrationLock
{
}
