using System.Collections.Generic;

namespace CalteTro
{
    /// <summary>
    /// Holds the providers that the scripts select: a location service over the device.
    /// </summary>
    public class ProviderManager
    {
        public static readonly ProviderManager Instance = new ProviderManager();

        private List<object> providers = new List<object> { new LocationServiceProvider() };

        /// <summary>
        /// The provider of that type whose class has that name; the first of that type for "".
        /// </summary>
        public T Select<T>(string providerName = "") where T : class
        {
            foreach (object provider in providers)
            {
                if (provider is T && (string.IsNullOrEmpty(providerName) || provider.GetType().Name == providerName))
                {
                    return (T)provider;
                }
            }
            return null;
        }
    }
}
