/*
 * Contract for a source that reports device information as one string.
 */
namespace CalteTro
{
    public interface IDeviceInfoProvider
    {
        string GetDeviceInfo();
    }
}
