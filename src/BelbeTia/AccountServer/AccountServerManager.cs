/*
 * Keeps a device identifier, an account identifier and per-model property values in a
 * RegistryManager cache under persistentDataPath + "/accountCache/", and exchanges the same data
 * with the account service through the shared WebServiceDispatcher. Each Get or Post carries an
 * AccountData or AccountCoins object as request state, and ProcessResponses later drains this
 * manager's responses, parses their JSON and fills those objects in. The write methods store the
 * value locally first and then queue the post. A model picks both the URL path and the local
 * section through GetPropertyKey, and multi-value strings use the form "k1=v1;k2=v2" on both
 * sides. AccountId and DeviceId have no backing fields, so every read and write of them goes to
 * the registry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using WebServicesCommon;
using SimpleJSON;
using System.Linq;
using System.Text.RegularExpressions;
using CoreWebServices;

#pragma warning disable 0219

namespace BelbeTia.AccountServer
{
    public class AccountServerManager
    {
        /// <summary>
        /// Local store for every cached value; the AccountId and DeviceId properties read through
        /// it, so it has to exist before either is used.
        /// </summary>
        private RegistryManager _registry;
        /// <summary>
        /// Guards the public local-data and request methods; the protected Read and Write helpers
        /// take no lock themselves.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Sent as app_id in every body built by FormatKeyValue and FormatKeyValues.
        /// </summary>
        private String appId;

        // Constructors
        public AccountServerManager(string serverURL, string URLPath, 
            string userName, string password, string persistentDataPath,
            string deviceId, string appId)
        {            
            // Initialize the communication with the server
            WebServiceDispatcher dispatcher = WebServiceDispatcher.Instance;
            // Registers this instance with the combined base URL; every later Get, Post and
            // GetResponses call in this class passes this to refer to that registration.
            dispatcher.Register(this, serverURL + URLPath, userName, password);

            // Initialize peristent datastore
            this.appId = appId;
            // The store is created here, before the DeviceId and AccountId calls below, because
            // those properties read and write through _registry and would fail on a null field.
            _registry = new RegistryManager(serverURL, userName, password, persistentDataPath + "/accountCache/");  

            // Get or generate device and account identifiers
            DeviceId = ReadDeviceId(); 
            // A stored device id wins: the deviceId argument is used and saved only when none is
            // stored or the stored one is empty, so the id stays fixed across runs.
            if (string.IsNullOrEmpty(DeviceId))
            {
                DeviceId = deviceId;                
                WriteDeviceId(DeviceId);
            }            
            AccountId = ReadAccountId();
            if (string.IsNullOrEmpty(AccountId))
            {
                // With no stored account, the account id falls back to the device id, which is the
                // state IsLoggedIn reports as logged out.
                AccountId = DeviceId;
                WriteAccountId(AccountId);
            }
        }        

        /// <summary>
        /// No field behind this: each get reads the accounts section and each set writes it, so a
        /// change made through ResetLocalData shows up at once.
        /// </summary>
        public string AccountId
        {            
            get {
                return ReadAccountId();
            }
            
            set {
                WriteAccountId(value);
            }            
        }        

        public string DeviceId
        {
            get
            {
                return ReadDeviceId();
            }
            set
            {
                WriteDeviceId(value);
            }
        }

        /// <summary>
        /// Last coin balance from the server; only ProcessResponses sets it, and only when a coins
        /// reply carries a value.
        /// </summary>
        public int Coins { get; set; }

        public bool IsLoggedIn {  
            get {
                // Logged in means a non-empty account id distinct from the device id. Example: a
                // fresh install where AccountId was defaulted to DeviceId "d1" gives false; after
                // SetAccountId("a7") it gives true.
                return DeviceId != AccountId && !String.IsNullOrEmpty(AccountId) && !String.IsNullOrEmpty(DeviceId);
            }
        }

        /// <summary>
        /// Puts the account id back to the device id, which IsLoggedIn then reports as logged out.
        /// </summary>
        public void ResetAccountId() {
            AccountId = DeviceId;
        }
        
        public void SetAccountId(string accountId) {
            // Null or empty input is ignored and the current id is kept.
            if( !string.IsNullOrEmpty( accountId ) )             
                AccountId = accountId;            
        }

        public void RegisterForNotifications(string tokenId, string serverId, string protocol, 
            string game, string topics )
        {
            // The body is built by string concatenation with the current DeviceId and AccountId;
            // the NotificationRegistryData below travels only as request state.
            string payload = "{\"server_id\":\"" + serverId + "\","
                + "\"device_id\":\"" + this.DeviceId + "\"," 
                + "\"account_id\":\"" + this.AccountId + "\"," 
                + "\"token_id\":\"" + tokenId + "\"," 
                + "\"protocol\":\"" + protocol + "\"," 
                + "\"game\":\"" + game + "\"," 
                + "\"topics\":\"" + topics + "\"" 
                + "}";

            NotificationRegistryData data = new NotificationRegistryData();
            data.ServerId = serverId;
            data.TokenId = tokenId;
            data.Protocol = protocol;
            data.Game = game;
            data.Topics = topics;

            // ProcessResponses has no branch for "/notification-registry", so replies to this post
            // are not added to its result.
            WebServiceDispatcher.Instance.Post(
                this,
                "/notification-registry",
                null,
                payload,
                RequestPriority.Low,
                data
            );
        }   

        /// <summary>
        /// Request state for the notification post; it holds the same fields as the body except the
        /// device and account ids.
        /// </summary>
        public class NotificationRegistryData
        {
            public string ServerId
            {
                get;
                set;
            }

            public string TokenId
            {
                get;
                set;
            }

            public string Protocol
            {
                get;
                set;
            }

            public string Game
            {
                get;
                set;
            }

            public string Topics
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Request state for account, device, activity and property requests. Model decides how
        /// ProcessResponses parses the reply and Key narrows it; Value receives the parsed string,
        /// and on posts it already holds the value that was sent.
        /// </summary>
        public class AccountData
        {
            public UserPropertyType Model;

            public String Key;

            public String Value;            

            public Stream BlobValue;
        }

        /// <summary>
        /// Request state for coin updates; ProcessResponses fills Coins from data.value and
        /// CoinsChange from the top-level coins_change field.
        /// </summary>
        public class AccountCoins
        {
            public int Coins { get; set; }
            public int CoinsChange { get; set; }
        }
        
        // Public methods
        public List<object> ProcessResponses()
        {
            // Results mix AccountData and AccountCoins objects in response order. A response is
            // left out when its body is empty, its path has no branch below, or its state is not
            // the type that path expects.
            List<object> responses = new List<object>();
            
            foreach (IResponse response in WebServiceDispatcher.Instance.GetResponses(this)) {
                var urlPath = response.UrlPath;

                // These four paths are GetPropertyKey's values with a leading slash, for every
                // model except user_coins.
                if (urlPath == "/accounts" ||
                    urlPath == "/devices" ||
                    urlPath == "/activities" ||
                    urlPath == "/properties")
                {
                    if ( !String.IsNullOrEmpty( response.StringResult ) ) {
                        var data = (response.State as AccountData);
                        if (data == null) {                             
                            continue;
                        }
                        // Each null value (the literal after ':', ',' or '[') is replaced with an
                        // empty JSON string before parsing; a word that contains "null" is kept.
                        var result = Regex.Replace(response.StringResult, @"(?<=[:,\[]\s*)null(?=\s*[,}\]])", "\"\"");
                        // Properties replies are read as name/value records and the others as
                        // plain field records; a non-empty Key narrows the result to one value.
                        // Example:
                        // {"data":[{"name":"level","value":"3"},{"name":"xp","value":"9"}]} for
                        // user_properties with no key becomes a ';'-joined list with one
                        // name=value pair per record.
                        var finalResult = ParseJsonResponseValues(result, data.Model == UserPropertyType.user_properties, data.Key);

                        data.Value = finalResult;
                        responses.Add(data);
                    }
                }
                else if (urlPath == "/properties/coins")
                {
                    if ( !String.IsNullOrEmpty( response.StringResult ) ) {
                        var data = (response.State as AccountCoins);
                        if (data == null) {                            
                            continue;
                        }

                        var parsedResult = JSON.Parse(response.StringResult);
                        // A reply without data.value sets data.Coins to 0 but leaves the Coins
                        // property at its previous balance.
                        if( parsedResult["data"]["value"] == null )
                        {
                            data.Coins = 0;
                        }
                        else
                        {
                            data.Coins = parsedResult["data"]["value"].AsInt;
                            Coins = data.Coins;
                        }

                        // coins_change is read from the top level of the reply, not from inside
                        // data.
                        data.CoinsChange = parsedResult["coins_change"].AsInt;
                        responses.Add(data);
                    }
                }
            }

            return responses;
        }

        /// <summary>
        /// The returned string serves both as the URL path (after "/") and as the local registry
        /// section name, so changing an entry moves the endpoint and the cached data together. Any
        /// other value gives "".
        /// </summary>
        public static string GetPropertyKey(UserPropertyType model)
        {
            switch (model)
            {
                case UserPropertyType.user_accounts:
                    return "accounts";
                case UserPropertyType.user_devices:
                    return "devices";
                case UserPropertyType.user_activities:
                    return "activities";
                case UserPropertyType.user_properties:
                    return "properties";
                case UserPropertyType.user_coins:
                    return "properties/coins";                
            }

            return "";
        }
        
        public String GetLocalData(UserPropertyType model, String key) 
        {    
            // The public local-data methods wrap the unlocked protected helpers in _lock.
            lock (_lock) {    
                return ReadLocalData(model, key);
            }
        }

        public String GetLocalData(UserPropertyType model) {
            
            lock (_lock) {
                return ReadLocalData(model);
            }
        }

        public void SetLocalData(UserPropertyType model, String key, String value)
        {
            lock (_lock)
            {
                WriteLocalData(model, key, value);
            }
        }

        public void SetLocalData(UserPropertyType model, String keyValues)
        {
            lock (_lock)
            {
                WriteLocalData(model, keyValues);
            }            
        }

        /// <summary>
        /// Builds {"account_ids":[...],"properties":[...]} and posts it to "/properties". The state
        /// has Model user_properties and no Key, so ProcessResponses turns the reply into a
        /// name=value list over all returned records. The result is always true and says nothing
        /// about the request.
        /// </summary>
        public bool SearchData(string[] accountIds, string[] properties)
        {
            lock (_lock)
            {
                var obj = new JSONClass();

                foreach (var accountId in accountIds)
                {
                    obj["account_ids"].Add(accountId);
                }

                foreach (var property in properties)
                {
                    obj["properties"].Add(property);
                }

                var payload = obj.ToString();

                AccountData data = new AccountData();
                data.Model = UserPropertyType.user_properties;

                WebServiceDispatcher.Instance.Post(
                    this,
                    "/" + GetPropertyKey(UserPropertyType.user_properties),
                    null,
                    payload,
                    RequestPriority.Low,
                    data
                );
            }

            return true;
        }

        /// <summary>
        /// A property is requested by account and name, the other models by account and device. Key
        /// is kept in the state so ProcessResponses can pick that one value out of the reply.
        /// </summary>
        public bool GetCloudData(UserPropertyType model, String key)
        {
            lock (_lock) {
                Dictionary<string, string >parameters = new Dictionary<string, string>();
                parameters["account_id"] = this.AccountId;
                if (model == UserPropertyType.user_properties) {
                    parameters["name"] = key;
                }
                else {
                    parameters["device_id"] = this.DeviceId;
                }

                AccountData data = new AccountData();
                data.Model = model;
                data.Key = key;

                WebServiceDispatcher.Instance.Get(
                    this,
                    "/" + GetPropertyKey(model),
                    parameters,
                    RequestPriority.Normal,
                    data,
                    false
                );
            }

            return true;
        }
        
        public void SaveSession() {
            _registry.SaveSession();
        }

        public bool SetCloudData(UserPropertyType model, String key, String value)
        {            
            // The local cache gets the new value before the post is queued, so GetLocalData
            // returns it whatever the server later answers.
            SetLocalData(model, key, value);

            lock (_lock) {                
                AccountData data = new AccountData();
                data.Model = model;
                data.Key = key;
                data.Value = value;

                WebServiceDispatcher.Instance.Post(
                    this,
                    "/" + GetPropertyKey(model),
                    null,
                    FormatKeyValue(model, key, value),
                    RequestPriority.Normal,
                    data
                );
            }

            return true;
        }

        public bool UpdateCoins(string keyValues)
        {            
            // Coins go as a single JSON object rather than an array (see FormatKeyValues), and the
            // AccountCoins state routes the reply to the coins branch of ProcessResponses.
            SetLocalData(UserPropertyType.user_coins, keyValues);

            lock (_lock) {                
                WebServiceDispatcher.Instance.Post(
                    this,
                    "/" + GetPropertyKey(UserPropertyType.user_coins),
                    null,
                    FormatKeyValues(UserPropertyType.user_coins, keyValues),
                    RequestPriority.Normal,
                    new AccountCoins()
                );
            }

            return true;
        }

        /// <summary>
        /// Requests every value for the model by account and device; with no Key in the state, the
        /// reply becomes a full ';'-joined list.
        /// </summary>
        public bool GetCloudData(UserPropertyType model)
        {
            lock (_lock)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>()
                {
                    { "account_id", this.AccountId },
                    { "device_id", this.DeviceId }
                };

                AccountData data = new AccountData();
                data.Model = model;

                WebServiceDispatcher.Instance.Get(
                    this,
                    "/" + GetPropertyKey(model),
                    parameters,
                    RequestPriority.Normal,
                    data,
                    false
                );
            }

            return true;
        }

        /// <summary>
        /// Input has the form "k1=v1;k2=v2". Parts without exactly one '=' are skipped.
        /// </summary>
        private string FormatKeyValues(UserPropertyType model, string keyValues)
        {
            // Properties become one record per valid pair. Example: "a=1;b;c=2" gives [{app_id,
            // account_id, "name" : "a", "value" : "1"},{... "name" : "c", "value" : "2"}]; input
            // with no valid part gives "[]".
            if (model == UserPropertyType.user_properties)
            {
                string keyValueObjects = "[";
                string[] keyValueParts = keyValues.Split(';');
                
                for (int i = 0; i < keyValueParts.Length; i++)
                {
                    // A comma goes in only when a record is already written and this part is
                    // valid, so skipped parts leave no stray comma.
                    if (keyValueObjects != "[" && keyValueParts[i].Split('=').Length == 2)
                    {
                        keyValueObjects += ",";
                    }

                    string[] kv = keyValueParts[i].Split('=');
                    if (kv.Length == 2)
                    {
                        keyValueObjects += "{";
                        keyValueObjects += "\"app_id\" : \"" + appId + "\",";
                        keyValueObjects += "\"account_id\" : \"" + AccountId + "\",";
                        keyValueObjects += "\"name\" : " + Quote(kv[0]) + ",";
                        keyValueObjects += "\"value\" : " + Quote(kv[1]);
                        keyValueObjects += "}";
                    }
                }
                keyValueObjects += "]";

                return keyValueObjects;
            }
            else
            {
                // Other models put all pairs as fields of one record, wrapped in an array except
                // for coins. Example for user_devices: "os=ios" gives [{"os" : "ios","account_id"
                // : "A","device_id" : "D","app_id" : "X"}].
                string keyValueObject = "[{";
                if (model == UserPropertyType.user_coins)
                {
                    keyValueObject = "{";
                }
                
                string[] keyValueParts = keyValues.Split(';');
                int count = 0;

                for (int i = 0; i < keyValueParts.Length; i++)
                {
                    string[] kv = keyValueParts[i].Split('=');
                    if (kv.Length == 2)
                    {
                        if (count != 0)
                        {
                            keyValueObject += ",";
                        }
                        keyValueObject += Quote(kv[0]) + " : " + Quote(kv[1]);
                        count++;
                    }
                }
                
                // The check runs on the whole text built so far, so a caller-supplied account_id
                // pair, or any key or value containing that word, stops both ids from being added.
                if (!keyValueObject.Contains("account_id"))
                {
                    // If no part was valid, the account id comes first, with no comma before it.
                    keyValueObject += (count != 0 ? "," : "") + "\"account_id\" : \"" + AccountId + "\"";
                    // user_properties never reaches this branch, so only user_accounts leaves out
                    // device_id here.
                    if (model != UserPropertyType.user_properties && model != UserPropertyType.user_accounts)
                    {
                        keyValueObject += ",\"device_id\" : \"" + DeviceId + "\"";    
                    }
                }
                // app_id is always the last field, whatever was added before it.
                keyValueObject += ",\"app_id\" : \"" + appId + "\"";
                if (model == UserPropertyType.user_coins)
                {
                    keyValueObject += "}";
                }
                else
                {
                    keyValueObject += "}]";
                }
                return keyValueObject;
            }
        }

        private string FormatKeyValue(UserPropertyType model, string key, string value)
        {
            string keyValueObject = "";
            // Properties and coins use a name/value record; accounts put key as its own field
            // beside the account id; devices and activities add the device id too. Example:
            // user_properties, "level", "3" gives [{"name" : "level","value" : "3","account_id" :
            // "A","app_id" : "X"}].
            switch (model)
            {
                case UserPropertyType.user_properties:
                case UserPropertyType.user_coins:
                    keyValueObject = "[{";
                    keyValueObject += "\"name\" : " + Quote(key);
                    keyValueObject += ",\"value\" : " + Quote(value);
                    keyValueObject += ",\"account_id\" : \"" + AccountId + "\"";
                    keyValueObject += ",\"app_id\" : \"" + appId + "\"";
                    keyValueObject += "}]";
                    break;
                case UserPropertyType.user_accounts:
                    keyValueObject = "[{";
                    keyValueObject += Quote(key) + " : " + Quote(value);
                    keyValueObject += ",\"account_id\" : \"" + AccountId + "\"";
                    keyValueObject += ",\"app_id\" : \"" + appId + "\"";                    
                    keyValueObject += "}]";
                    break;
                default:
                    keyValueObject = "[{";
                    keyValueObject += Quote(key) + " : " + Quote(value);
                    keyValueObject += ",\"account_id\" : \"" + AccountId + "\"";
                    keyValueObject += ",\"device_id\" : \"" + DeviceId + "\"";
                    keyValueObject += ",\"app_id\" : \"" + appId + "\"";                    
                    keyValueObject += "}]";
                    break;                    
            }
            return keyValueObject;
        }

        /// <summary>
        /// A key or value as a quoted JSON string, its quotes and backslashes escaped; null gives "".
        /// </summary>
        private static string Quote(string text)
        {
            return new JSONData(text ?? "").ToString();
        }

        public bool SetCloudData(UserPropertyType model, String keyValues)
        {
           // Stores the pairs locally first; parts without exactly one '=' are dropped both here
           // and in the body.
           SetLocalData(model, keyValues);

           lock (_lock) {            
               // No Key is set, so the reply is parsed into a full list rather than a single
               // value.
               AccountData data = new AccountData();
               data.Model = model;
        
               WebServiceDispatcher.Instance.Post(
                   this,
                   "/" + GetPropertyKey(model),
                   null,
                   FormatKeyValues(model, keyValues),
                   RequestPriority.Normal,
                   data
               );
           }

            return true;
        }

        /// <summary>
        /// Reads the first entry of the data object and returns either the field named key or, for
        /// a name/value record whose name equals key, its value; with an empty key it returns the
        /// record's value field. Any parse or lookup failure, caught below, gives "".
        /// </summary>
        protected string ParseJsonResponseValue(string jsonResponse, string key)
        {
            try {                
                var jsonObj = JSONNode.Parse(jsonResponse).AsObject;

                if (jsonObj["data"] != null)
                {
                    var records = jsonObj["data"].AsObject;
                    var record = records[0];

                    if (key != "")
                    {
                        if (record[key] != null)
                        {
                            return record[key].Value;
                        }
                        else if (record["name"] != null &&
                            record["value"] != null &&
                            record["name"] == key)
                        {
                            return record["value"].Value;
                        }                        
                    }
                    else
                    {
                        if (record["name"] != null &&
                            record["value"] != null)
                        {
                            return record["value"].Value;
                        }
                    }
                }
            } catch (Exception) {
            }

            return "";
        }

        /// <summary>
        /// Two reading modes. With keyValue, records are name/value pairs: no key gives name=value
        /// entries joined by ';', and a key returns the value of the first record whose name
        /// matches. Without keyValue every field counts: no key gives field=value entries, and a
        /// key returns the first field of that name. A missing data field, a non-object record or a
        /// parse error gives "".
        /// </summary>
        protected string ParseJsonResponseValues(string jsonResponse, bool keyValue, string key) {
            try {

                var jsonObj = JSONNode.Parse(jsonResponse).AsObject;

                if (jsonObj["data"] != null)
                {
                    var records = jsonObj["data"].AsArray; 

                    string keyValuesString = "";
                    
                    int count = 0;
                    foreach (JSONClass record in records)
                    {                       
                        if (keyValue)
                        {
                            // found is reset for each record and set by the name field, so a
                            // record matches only when its name comes before its value.
                            bool found = false;
                            foreach (KeyValuePair<string, JSONNode> data in record)
                            {
                                if (string.IsNullOrEmpty(key)) {
                                    if (data.Key == "name")
                                    {
                                        if (count != 0)
                                        {
                                            keyValuesString += ";";
                                        }
                                        keyValuesString += data.Value;
                                        keyValuesString += "=";
                                    }
                                    else if (data.Key == "value") {
                                        keyValuesString += data.Value;
                                        count++;
                                    }
                                }
                                else {
                                    if (data.Key == "name") {
                                        if (data.Value.Value == key) {
                                            found = true;
                                        }
                                    }
                                    else if (data.Key == "value" && found) {
                                        return data.Value;
                                    }
                                }
                            }    
                        }                    
                        else
                        {
                            foreach (KeyValuePair<string, JSONNode>data in record)
                            {
                                if (count != 0)
                                {
                                    keyValuesString += ";";
                                }
                                // With a key, count stays 0, so no separator is added and the
                                // first matching field is returned alone; with no match the result
                                // is "".
                                if (!string.IsNullOrEmpty(key))
                                {                                    
                                    if (key == data.Key)
                                    {
                                        keyValuesString += data.Value;
                                        return keyValuesString;
                                    }
                                }
                                else
                                {
                                    keyValuesString += data.Key;
                                    keyValuesString += "=";
                                    keyValuesString += data.Value;
                                    count++;
                                }
                            }
                        }
                    }
                    return keyValuesString;
                }
            } catch (Exception) {
            }

            return "";
        }

        public string GetAccountId()
        {
            // Reads the stored account id under _lock.
            lock (_lock)
            {
                var accountId = ReadAccountId();
                if (accountId == "")
                {                   
                    accountId = "";
                    WriteAccountId(accountId);
                }
                return accountId;
            }
        }

        protected void WriteLocalData(UserPropertyType model, string key, string value)
        {            
            _registry.SetLocalProperty(GetPropertyKey(model), key, value);
        }

        protected void WriteLocalData(UserPropertyType model, string keyValues)
        {
            // Splits "k1=v1;k2=v2" into a dictionary for SetLocalProperties. Parts without exactly
            // one '=' are skipped and a repeated key keeps its last value: "a=1;a=2;b" stores only
            // a=2.
            Dictionary<string, string> values = new Dictionary<string, string>();

            string propertyKey = GetPropertyKey(model);

            string[] keyValueParts = keyValues.Split(';');
            for (int i = 0; i < keyValueParts.Length; i++)
            {
                string[] kv = keyValueParts[i].Split('=');
                if (kv.Length == 2)
                {
                    values[kv[0]] = kv[1];
                }
            }

            _registry.SetLocalProperties(propertyKey, values);           
        }

        protected string ReadLocalData(UserPropertyType model, string key)
        {
            return _registry.GetLocalProperty(GetPropertyKey(model), key);
        }

        protected string ReadLocalData(UserPropertyType model)
        {
            // Inverse of the split above: joins the section's entries as k=v with ';' in the
            // dictionary's enumeration order. A key or value containing ';' or '=' will not split
            // back into the same pair.
            string propertyKey = GetPropertyKey(model);

            Dictionary<string, string> values = _registry.GetLocalProperties(propertyKey, null);

            string keyValueString = "";
            bool first = true;
            foreach (KeyValuePair<string, string> value in values)
            {
                if (!first)
                {
                    keyValueString += ";";
                }

                keyValueString += value.Key + "=" + value.Value;

                first = false;
            }

            return keyValueString;
        }

        /// <summary>
        /// Reset any cached values and re-profile
        /// </summary>
        public bool ResetLocalData() {
            // Only the accounts and properties sections are cleared. The devices section keeps
            // device_id and also receives an account_id entry, and the accounts section is
            // rewritten with the device id, so IsLoggedIn becomes false.
            String deviceId = this.DeviceId;

            String accountKey = GetPropertyKey(UserPropertyType.user_accounts);
            _registry.DeleteLocalSection(accountKey);
            
            String storageKey = GetPropertyKey(UserPropertyType.user_properties);
            _registry.DeleteLocalSection(storageKey);

            String deviceKey = GetPropertyKey(UserPropertyType.user_devices);
            _registry.SetLocalProperty(deviceKey, "account_id", deviceId);
            this.AccountId = deviceId;

            return true;
        }

        protected string ReadAccountId()
        {
            // The ids live under the key account_id in the "accounts" section and device_id in the
            // "devices" section.
            return ReadLocalData(UserPropertyType.user_accounts, "account_id");
        }

        protected string ReadDeviceId()
        {
            return ReadLocalData(UserPropertyType.user_devices, "device_id");         
        }

        protected void WriteAccountId(string id) 
        {
            WriteLocalData(UserPropertyType.user_accounts, "account_id", id);
        }

        protected void WriteDeviceId(string id) {          
            WriteLocalData(UserPropertyType.user_devices, "device_id", id);            
        }

        // Nested classes
        public enum UserPropertyType
        {
            /// <summary>
            /// GetPropertyKey maps each value to its path and section name; user_coins uses
            /// "properties/coins".
            /// </summary>
            user_accounts,
            user_devices,
            user_activities,
            user_properties,
            user_coins
        }
    }   
}
