/*
 * Names Unity's persistent data folder as the storage path for saved files.
 */
using UnityEngine;

namespace CoreWebServicesUnity
{
    public static class UnityUtilities
    {
        public static string StoragePath
        {
            get { return Application.persistentDataPath; }
        }
    }
}
