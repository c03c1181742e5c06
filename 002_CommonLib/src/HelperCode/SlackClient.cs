/*
 * Sends text notices to a chat webhook. A message string has a few HTML tags rewritten into chat
 * markup, is wrapped with its channel in a Payload, serialized to JSON and posted as the single
 * form field named payload. Two shared instances are built when the type loads, each holding its
 * own target Uri. The Payload classes only shape the JSON, and JsonProperty fixes the keys to
 * lower case whatever the C# property names are.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    public class SlackClient
    {
        private static readonly string URLWITHACCESSTOKEN_INTERACTIONS = "https://hooks.slack.com/services/YOUR_WORKSPACE_ID/YOUR_INTERACTIONS_WEBHOOK_ID/YOUR_INTERACTIONS_WEBHOOK_TOKEN";
        private static readonly string URLWITHACCESSTOKEN_GENERAL_SOFTWARE = "https://hooks.slack.com/services/YOUR_WORKSPACE_ID/YOUR_GENERAL_SOFTWARE_WEBHOOK_ID/YOUR_GENERAL_SOFTWARE_WEBHOOK_TOKEN";

        /// <summary>
        /// Static initializers run in textual order, so the two URL fields above must stay declared
        /// before these two or the constructors would be handed null.
        /// </summary>
        public static readonly SlackClient InteractionClient = new SlackClient(URLWITHACCESSTOKEN_INTERACTIONS);
        public static readonly SlackClient GeneralSoftwareClient = new SlackClient(URLWITHACCESSTOKEN_GENERAL_SOFTWARE);

        private readonly Uri _uri;

        public SlackClient(string urlWithAccessToken)
        {
            // Parsing here means a malformed address fails when the client is constructed, which
            // for the shared instances is at type initialization, not at the first post.
            _uri = new Uri(urlWithAccessToken);
        }

        /// <summary>
        /// Only the exact lowercase forms are matched, so "&lt;b&gt;Done&lt;/b&gt;&lt;br/&gt;ok"
        /// becomes "*Done*\nok" while "&lt;B&gt;" or "&lt;br /&gt;" pass through unchanged.
        /// </summary>
        public async Task PostMessageAsync(string text, string channel)
        {
            // Quick fix HTML to Slack Formatting
            text = text.Replace("<b>", "*");
            text = text.Replace("</b>", "*");

            // IMPORTANT: keep this at last and after other replacements
            text = text.Replace("<br/>", "\n");
            // The rule becomes a run of dash characters with no line break of its own.
            text = text.Replace("<hr/>", "———————————");

            Payload payload = new Payload()
            {
                Channel = channel,
                Text = text
            };

            await PostMessageAsync(payload);
        }

        public async Task PostMessageAsync(Payload payload)
        {
            // No null-handling setting is passed, so a null Blocks is still written as "blocks":
            // null.
            string serializedPayload = JsonConvert.SerializeObject(payload, Formatting.Indented);

            using (HttpClient client = new HttpClient())
            {
                KeyValuePair<string, string>[] req = new[]
                {
                    new KeyValuePair<string, string>("payload", serializedPayload)
                };

                // Form encoding percent-escapes the JSON, so the body is payload= followed by the
                // escaped JSON, not a raw JSON body.
                var encodedContent = new FormUrlEncodedContent(req);

                // The status code is not checked here, so an HTTP error reply from the webhook
                // does not throw; only transport failures surface as exceptions.
                var result = await client.PostAsync(_uri, encodedContent);
                string response = await result.Content.ReadAsStringAsync();
            }
        }
    }

    public class Payload
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
        [JsonProperty("blocks")]
        public Block[] Blocks { get; set; }

        public class Block
        {
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("text")]
            public TextBlock Text { get; set; }
        }

        public class TextBlock
        {
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("text")]
            public string Text { get; set; }
        }
    }
}
