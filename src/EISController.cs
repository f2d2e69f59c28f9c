/*
 * Runs an EmbedIO Web API controller for a local signing server. Two GET endpoints report that it
 * is alive, and one brings a desktop window forward. A POST endpoint validates the request, reads
 * the JSON body and hands it to EISUtils for signing. It then turns the signed JObject into nested
 * dictionaries, lists and plain values, and wraps them in a success EISResponse. The Home status
 * is set back to Idle after every signing call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http.Cors;
using System.Windows.Forms;

using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;

namespace NorleBex
{
    [EnableCors("*", "*", "*")]
    public class EISController : WebApiController
    {


        public EISController()
        {
        }

        [Route(HttpVerbs.Get, "/test")]
        public string GetTestResponse()
        {
            return "E_Invoice Signing Server is Running";
        }

        [Route(HttpVerbs.Get, "/ping")]
        public string Ping()
        {
            return "ok";
        }

        [Route(HttpVerbs.Get, "/show")]
        public string Show()
        {
            // Opens the main form when someone is logged in, otherwise the login window; the
            // caller gets "Ok" either way.
            if (Home.LoggedIn())
            {
                Home.Instance().ShowForm();
            }
            else
            {
                Login.Instance().Show();
            }
            return "Ok";
        }

        [Route(HttpVerbs.Post, "/signDocuments")]
        public async Task<EISResponse> SignDocument()
        {
            try
            {
                // Validation failures are thrown and leave the method as exceptions, while signing
                // failures below come back as a returned EISResponse.
                EISResponse validResponse = EISUtils.ValidRequest(HttpContext);
                if (validResponse.IsResponseError)
                {
                    throw new Exception(validResponse.Error);
                }

                string jsonContent = await HttpContext.GetRequestBodyAsStringAsync();

                if (string.IsNullOrEmpty(jsonContent))
                {
                    // The body is null or empty at this point, so nothing of it shows in the
                    // message.
                    throw new Exception("No Documents To Sign Your json is : " + jsonContent);
                }

                EISResponse response = await EISUtils.SignDocument(jsonContent);
                if (response.IsResponseError)
                {
                    return response;
                }

                // Only a successful result is converted; error responses are returned unchanged.
                return EISResponse.SuccessResponse(ToMap(response.Result as JObject));
            }
            finally
            {
                // Runs whether the call succeeds, returns an error or throws, so the status is
                // reset however the request ends.
                Home.Instance().UpdateStatus("Idle");
            }
        }

        private Dictionary<string, object> ToMap(JObject result)
        {
            Dictionary<string, object> documents = new Dictionary<string, object>();
            // The same dictionary is passed as both the current level and the root map.
            FromTokentoMap(result, documents, documents);
            return documents;
        }

        /// <summary>
        /// Walks the token tree recursively and writes into levelMap, the dictionary for the object
        /// being visited. Object values get a new child dictionary, arrays get a list with one
        /// dictionary per element, and scalars go through ValueOf. For example,
        /// {"a":1,"b":{"c":true}} gives {a:1L, b:{c:true}}.
        /// </summary>
        private void FromTokentoMap(JToken result, Dictionary<string, object> levelMap, Dictionary<string, object> map)
        {
            // A token with no parent is the root, so its properties go straight into the top-level
            // map without a key of their own.
            if (result.Parent == null)
            {
                foreach (JToken child in result.Children())
                    FromTokentoMap(child, levelMap, map); //flush the json root object and start on the children
                return;
            }

            if (result.Type == JTokenType.Property)
            {
                string name = ((JProperty)result).Name;
                // Enumerating a JProperty yields its single value token, so this loop body runs
                // once.
                foreach (JToken subItem in result)
                {
                    if(subItem.Type == JTokenType.Object)
                    {
                        Dictionary<string, object> newSubObj = new Dictionary<string, object>();
                        levelMap.Add(name, newSubObj);
                        FromTokentoMap(subItem, newSubObj, map);
                        continue;
                    }
                    else if (subItem.Type == JTokenType.Array)
                    {
                        List<Dictionary<string, object>> newSubObj = new List<Dictionary<string, object>>();
                        levelMap.Add(name, newSubObj);
                        // Only object elements fill their dictionary, so scalar or nested-array
                        // elements end up as empty dictionaries.
                        foreach (JToken item in subItem.Children())
                        {
                            Dictionary<string, object> newChildSubObj = new Dictionary<string, object>();
                            newSubObj.Add(newChildSubObj);
                            FromTokentoMap(item, newChildSubObj, map);
                        }
                        continue;
                    }
                    else
                    {
                        levelMap.Add(name, ValueOf(subItem));
                        continue;
                    }
                }
                return;
            }

            if (result.Type == JTokenType.Object)
            {
                foreach (JToken item in result.Children())
                {
                    // A JObject's children are its properties, and each one is handled by the
                    // property branch above.
                    if(item.Type == JTokenType.Object || item.Type == JTokenType.Property)
                    {
                        FromTokentoMap(item, levelMap, map);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Integers become long and floats become decimal, so 2.5 comes back as 2.5m. Dates become
        /// DateTime, and any other token type is read as a string.
        /// </summary>
        private object ValueOf(JToken property)
        {
            if (property.Type == JTokenType.Boolean)
            {
                return property.Value<bool>();
            }
            else if (property.Type == JTokenType.Integer)
            {
                return property.Value<long>();
            }
            else if (property.Type == JTokenType.Float)
            {
                return property.Value<decimal>();
            }
            else if (property.Type == JTokenType.Date)
            {
                return property.Value<DateTime>();
            }
            else
            {
                return property.Value<String>();
            }
        }
    }
}
