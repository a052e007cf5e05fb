/*
 * Holds ad media entries keyed by string, loaded at construction from the registry section
 * "adMediaCache" and written back only by Flush, while SaveSession forwards to the registry. Each
 * entry is stored as a small JSON text made by MediaInfo.ToJson and read back by its string
 * constructor.
 */
using CoreWebServices;
using SimpleJSON;
using System;
using System.Collections.Generic;



namespace BelbeTia.AdServer
{
    public class MediaCache : Dictionary<String, MediaInfo>
    {
        private static string sectionName = "adMediaCache";
        private RegistryManager registryManager;
        public MediaCache( string persistentDataPath )
        {
            registryManager = new RegistryManager( null, null, null, persistentDataPath );
            List<String> keys = registryManager.GetLocalPropertyKeys( sectionName );
            foreach( String key in keys )
            {
                this[key] = new MediaInfo( registryManager.GetLocalProperty( sectionName, key ) );
            }
        }

        public void Flush()
        {
            // The section is deleted first so that keys removed from the dictionary do not stay in
            // the registry.
            registryManager.DeleteLocalSection( sectionName );
            foreach( String key in Keys )
            {
                registryManager.SetLocalProperty( sectionName, key, this[key].ToJson() );
            }
        }

        internal void SaveSession()
        {
            registryManager.SaveSession();
        }
    }

    public class MediaInfo
    {
        public String mediaId;
        public DateTime lastUpdated;
        public MediaInfo( String json )
        {
            var parsed = JSON.Parse( json );
            // If parsing yields null, the entry keeps mediaId null and lastUpdated at DateTime's
            // default value.
            if( parsed == null )
                return;
            mediaId = parsed [ "mediaId" ];
            // A missing or unparseable lastChanged falls back to the current time.
            if( null == parsed [ "lastChanged" ] )
                lastUpdated = DateTime.Now;
            else
            {
                try
                {
                    lastUpdated = Convert.ToDateTime( (string)parsed [ "lastChanged" ] );
                }
                catch( FormatException )
                {
                    lastUpdated = DateTime.Now;
                }
            }
        }

        public MediaInfo( String mediaId, DateTime lastUpdated )
        {
            this.mediaId = mediaId;
            this.lastUpdated = lastUpdated;
        }

        public string ToJson()
        {
            var result = new JSONClass();
            result [ "mediaId" ] = mediaId;
            // Stored to whole seconds, so fractions of a second are lost on reload.
            result [ "lastChanged" ] = lastUpdated.ToString( "d MMM yyyy HH:mm:ss" );
            return result.ToJSON(1);
        }
    }


}
