/*
 * An ad that analytics can measure and that loads its image from PNG bytes.
 */
using BelbeTia.AnalyticsServer;

namespace CalteTro
{
    public interface IAdObject : IMeasuredAd
    {
		bool Initialized { get; }

		void ReloadAd(byte[] pngBytes);
    }
}
