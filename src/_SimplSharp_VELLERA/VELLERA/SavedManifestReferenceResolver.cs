/*
 * Indexes every JSON object in a manifest by its string "$id" and follows "$ref" objects to their
 * targets. Ids that occur more than once are kept in a separate set, and Resolve refuses them
 * rather than choosing between them.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    internal sealed class SavedManifestReferenceResolver
    {
        private readonly Dictionary<string, JObject> _objects = new Dictionary<string, JObject>(StringComparer.Ordinal);
        private readonly HashSet<string> _duplicates = new HashSet<string>(StringComparer.Ordinal);

        internal SavedManifestReferenceResolver(JObject manifest)
        {
            if (manifest == null) return;
            // The root manifest is added to the walk so that its own "$id" is indexed too.
            foreach (JObject obj in manifest.Descendants().OfType<JObject>().Concat(new[] { manifest }))
            {
                JToken id = obj["$id"];
                if (id == null || id.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)id)) continue;
                string key = (string)id;
                // The first object stays in the index, but the id is marked, so lookups through it
                // fail.
                if (_objects.ContainsKey(key)) _duplicates.Add(key);
                else _objects.Add(key, obj);
            }
        }

        internal JObject Resolve(JToken token)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            JObject current = token as JObject;
            while (current != null)
            {
                JToken currentId = current["$id"];
                // A non-string or duplicated "$id" on any object along the chain, including the
                // start, makes the result null.
                if (currentId != null && (currentId.Type != JTokenType.String || _duplicates.Contains((string)currentId)))
                    return null;
                JToken refToken = current["$ref"];
                if (refToken == null) return current;
                // A reference object must hold "$ref" alone; for example, {"$ref":"x","a":1} is
                // rejected.
                if (refToken.Type != JTokenType.String || current.Properties().Count() != 1)
                    return null;
                string refId = (string)refToken;
                // seen makes a repeated reference id end the walk, so the loop cannot run forever.
                if (string.IsNullOrWhiteSpace(refId) || !seen.Add(refId) || _duplicates.Contains(refId) || !_objects.TryGetValue(refId, out current))
                    return null;
            }
            return null;
        }
    }
}
