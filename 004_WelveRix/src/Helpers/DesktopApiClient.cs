/*
 * Posts requests to a desktop web service and turns the JSON replies into typed results. Form
 * posts go through a JSON round trip that flattens a parameter object into a name/value
 * collection, which is then sent URL-encoded. Object posts send the serialized object as a JSON
 * body instead. Every request creates its own client of the generic type and disposes it when the
 * reply has been read, so no client state is shared between calls.
 */
using CommonLib.HelperCode;
using WelveRix.Models;
using MapLib;
using MapLib.Models;
using System;
using System.Windows;
using ImportExportLib.JDAdaptHelpers.APIModels.EndPointParameters;
using System.Security.Policy;
using System.Net;
using ImportExportLib.JDAdaptHelpers.APIModels.EndPointResults;
using Newtonsoft.Json;
using ImportExportLib.JDAdaptHelpers.APIModels.DB;
using CommonLib;
using CommonLib.Comms;
using static MapLib.TCI;

namespace WelveRix.Helpers
{
    public static class DesktopApiClient<webClientType> where webClientType : WebClientPlus, new()
    {

        public static User GetUser(string apiUri, string reqToken, out string newToken, out string newSecret)
        {
            // If the reply deserializes to null, the returned user and both out values are all
            // null; the out values are still always assigned.
            var ret = UploadValues<UserResult>(apiUri + "/Desktop/GetUser.ashx", new UserParameters { Token = reqToken });
            newSecret = ret?.Secret;
            newToken = ret?.Token;

            return ret?.User;
        }



        public static RetrieveRequestTokenResult RetrieveRequestToken(string apiUri, string callback)
        {
            return UploadValues<RetrieveRequestTokenResult>(apiUri + "/Desktop/RetrieveRequestToken.ashx", new RetrieveRequestTokenParameters { oauth_callback = callback });
        }

        /// <summary>
        /// The raw reply bytes are decoded as UTF-8 before being handed to Json.NET.
        /// </summary>
        private static string uploadValues(string url, System.Collections.Specialized.NameValueCollection values)
        {
            using (var wb = new webClientType())
            {
                wb.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                wb.Headers.Add("Accept", "application/json");
                var response = wb.UploadValues(url, "POST", values);
                string ret = System.Text.Encoding.UTF8.GetString(response);
                return ret;
            }
        }

        public static T UploadValues<T>(string url, System.Collections.Specialized.NameValueCollection values)
        {
            var res = uploadValues(url, values);
            T ret = JsonConvert.DeserializeObject<T>(res);
            return ret;
        }

        public static T UploadValues<T>(string url, object values)
        {
            var aab = objectToNameValueCollection(values);

            return UploadValues<T>(url, aab);
        }

        public static T PostObject<T>(string url, object obj)
        {
            return postJSON<T>(url, JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// A JSON round trip yields the object's top-level properties under their serialized names,
        /// so JSON attributes on the parameter type decide the form field names.
        /// </summary>
        private static System.Collections.Specialized.NameValueCollection objectToNameValueCollection(object input)
        {
            var serDict = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(JsonConvert.SerializeObject(input));

            // Stays null when the input serializes to "null", for example a null parameter object.
            System.Collections.Specialized.NameValueCollection ret = null;
            if (serDict != null)
            {
                ret = new System.Collections.Specialized.NameValueCollection(serDict.Count);

                foreach (var kv in serDict)
                {
                    // String values pass through as they are; anything else is sent as its JSON
                    // text, so 5 becomes "5", true becomes "true", null becomes "null" and nested
                    // objects become JSON strings.
                    ret.Add(kv.Key, kv.Value is string ? kv.Value as string : JsonConvert.SerializeObject(kv.Value));
                }
            }

            return ret;
        }

        private static T postJSON<T>(string url, string json)
        {
            using (var wb = new webClientType())
            {
                wb.Headers[HttpRequestHeader.Accept] = "application/json";
                wb.Headers[HttpRequestHeader.ContentType] = "application/json";

                var result = wb.UploadStringUTF8(url, json);
                return JsonConvert.DeserializeObject<T>(result);
            }
        }
    }
}
