/*
 * Abstraction that reports the running form factor and platform as strings.
 */
namespace LanbeVik.Shared.Interfaces
{
    public interface IFormFactor
    {
        string GetFormFactor();

        string GetPlatform();
    }
}
