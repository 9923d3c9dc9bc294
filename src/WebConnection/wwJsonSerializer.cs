using System;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Westwind.WebConnection
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class wwJsonSerializer
    {
        /// <summary>
        /// Shared by every SerializeJsonUtcDate call: dates are written as ISO strings and
        /// normalized to UTC. Changing either setting changes the date format every caller gets.
        /// </summary>
        internal static JsonSerializerSettings jsonDateSettings =
            new JsonSerializerSettings()
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };

        public object DeserializeJsonNet(string json)
        {
            // Throws on malformed JSON. A top-level JSON null returns null rather than a
            // SerializerValue.
            JToken result = JToken.Parse(json);

            object ValueResult = null;
            if (result.Type == JTokenType.Object)
            {
                ValueResult = this.ParseObject(result as JObject);
            }
            else if (result.Type == JTokenType.Array)
            {
                ValueResult = this.ParseArray(result as JArray);
            }
            else if (result.Type == JTokenType.Null)
                ValueResult = null;
            else
            {
                // value
                ValueResult = this.ParseValue(result as JValue);
            }

            return ValueResult;
        }

        /// <summary>
        /// Converts XML Document into a Json.Net Data Structure
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public object DeserializeXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the XML are not fetched
            // while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            
            // Converts the whole document, so the root element becomes the single member of the
            // top-level object.
            string json = JsonConvert.SerializeXmlNode(doc);
            if (string.IsNullOrEmpty(json)) return null;
            
            // Returns the root element's value rather than a wrapper object. Named root elements
            // always produce at least one member, so Members[0] exists here.
            SerializerObjects so = DeserializeJsonNet(json) as SerializerObjects;
            if (so != null)
                return so.Members[0];

            return so;
        }

        public SerializerObjects ParseObject(JObject jObject)
        {
            SerializerObjects sObject = new SerializerObjects();

            // Reads all property values from the root object
            foreach (var jProperty in jObject)
            {
                // Any token that is not a value, object or array becomes an untyped
                // SerializerValue with a null Value.
                SerializerValue valueObject;

                // each property is either: a value, an object or an arrary
                if (jProperty.Value is JValue)
                {
                    // Value property
                    valueObject = this.ParseValue(jProperty.Value as JValue);
                }
                else if (jProperty.Value is JObject)
                {
                    // inner object
                    valueObject = this.ParseObject(jProperty.Value as JObject);
                }
                else if (jProperty.Value is JArray)
                {
                    // Array
                    valueObject = this.ParseArray(jProperty.Value as JArray);
                }
                else
                {
                    // capture null
                    valueObject = new SerializerValue();
                    valueObject.Value = null;
                }
                
                // Names are set after parsing because ParseObject and ParseArray results are also
                // SerializerValue instances. Members keep the source property order.
                valueObject.Name = jProperty.Key;
                sObject.Members.Add(valueObject);
            }

            return sObject;
        }

        /// <summary>
        ///  Serializes an arbitrary value to a JSON string
        /// </summary>        
        /// <param name="value"></param>        
        /// <returns></returns>
        public static string SerializeJsonValue(object value)
        {
            string json = JsonConvert.SerializeObject(value);
            return json;
        }

        /// <summary>
        /// Serializes a date value as a UTC based ISO date JSON string
        /// </summary>
        /// <param name="time"></param>
        /// <param name="isUtc"></param>
        /// <returns></returns>
        public static string SerializeJsonUtcDate(DateTime time, bool isUtc)
        {
            // strip out milliseconds - WCF can't handle milliseconds
            int seconds = time.Second;
            int minutes = time.Minute;
            int hours = time.Hour;
            int ms = 0;
            
            // Rounds up only when milliseconds exceed 500, so 12:00:30.500 stays 12:00:30 and
            // 12:00:30.501 becomes 12:00:31. Milliseconds are always dropped in the rounded-down
            // case.
            if (time.Millisecond > 500)
            {
                seconds = time.Second + 1;
                // Carries seconds into minutes. For example, 10:59:59.700 becomes 11:00:00 after
                // both carries.
                if (seconds > 59)
                {
                    minutes++;
                    seconds = 0;
                }
                if (minutes > 59)
                {
                    hours++;
                    minutes = 0;
                }
                // hack: we don't deal with possible roll-over on day, month, year level.
                // should be a rare situation since we are pretty much starting at 501 MS
                // tickks to get to this place - which is maybe likely but we'll risk it for now 
                if (hours > 23)
                {
                    hours = 23;
                    minutes = 59;
                    seconds = 59;
                    ms = 999;
                }
            }

            // The rebuilt value has DateTimeKind.Unspecified, so ToUniversalTime treats it as
            // local time when isUtc is false.
            DateTime ut = new DateTime(time.Year, time.Month, time.Day, hours, minutes, seconds, ms);

            // When isUtc is true the components are kept as given and only labeled UTC by the
            // serializer settings.
            if (!isUtc)
                ut = ut.ToUniversalTime();
  
            string jsonDate = JsonConvert.SerializeObject(ut, jsonDateSettings);
     
            return jsonDate;
        }        

        public SerializerArray ParseArray(JArray jArray)
        {
            SerializerArray sArray = new SerializerArray();

            foreach (var jValue in jArray)
            {
                SerializerValue valueObject;

                // each property is either: a value, an object or an arrary
                if (jValue is JValue)
                {
                    // Value property
                    valueObject = this.ParseValue(jValue as JValue);
                }
                else if (jValue is JObject)
                {
                    // inner object
                    valueObject = this.ParseObject(jValue as JObject);
                }
                else if (jValue is JArray)
                {
                    // Array
                    valueObject = this.ParseArray(jValue as JArray);
                }
                else
                {
                    // capture null
                    valueObject = new SerializerValue();
                    valueObject.Value = null;
                }
                      

                // Array entries get no Name; their position in Values is their only identity.
                sArray.Values.Add(valueObject);
			}

            return sArray;
        }

        /// <summary>
        /// Every result carries a host type code. Null gets "X" and returns early, since GetType
        /// cannot be called on null.
        /// </summary>
        public SerializerValue ParseValue(JValue jValue)
        {
            SerializerValue res = new SerializerValue();
            res.Value = jValue.Value;

            // deal with NULL
            if (res.Value == null)
            {
                // force NULL ISO X Type
                res.Value = null;
                res.Type = "X";
                return res;
            }

            // Deal with Universal Date - Convert to Loca Time
            if (res.Value is DateTime)
                res.Value = ((DateTime) res.Value).ToLocalTime();

            res.Type = this.TypeToFoxType(res.Value.GetType());

            return res;
        }

        public string TypeToFoxType(Type type)
        {
            // Types not listed below, such as Guid or byte[], fall back to "C".
            string result = "C";
            if (type == typeof(string))
            {
                result = "C";
            }
            else if (type == typeof(int) || type == typeof(short))
            {
                result = "I";
            }
            else if (type == typeof(long))
            {
                // Json.NET reads integer literals as long, so most JSON integers map to "Y", not
                // "I". Decimal also maps to "Y".
                result = "Y"; // small int is no good so we force types to be large...
            }
            else if (type == typeof(decimal))
            {
                result = "Y";
            }
            else if (type == typeof(double) || type == typeof(float))
            {
                // JSON fractional numbers arrive as double by default and map to "F".
                result = "F";
            }
            else if (type == typeof(DateTime))
            {
                result = "T";
            }
            else if (type == typeof(bool))
                result = "L";

            return result;
        }

        public string FormatJson(string json)
        {
            JToken obj = JToken.Parse(json);
            // Parses before reformatting, so invalid JSON throws instead of returning the text
            // unchanged.
            string jsonOut = obj.ToString(Newtonsoft.Json.Formatting.Indented);
            return jsonOut;
        }

        public bool ValidateJson(string json)
        {
            try
            {
                // Any parse exception counts as invalid. Null or empty input also returns false
                // because JToken.Parse throws on it.
                JToken tok = JToken.Parse(json);
                return tok != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
