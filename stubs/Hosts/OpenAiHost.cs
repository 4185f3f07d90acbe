// Stand-in for the OpenAI API (api.openai.com): chat completions, json_schema answers included,
// image generation and the model list. Chat answers are built from the request's own text: the JSON
// the prompt asks for (its template or json_schema) filled with the first category the prompt offers
// and, for each requested field, the value read after the field's label in the document text.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace Stubs.Hosts;

public static class OpenAiHost
{
    /// <summary>
    /// The model list here is fixed at four ids with one fixed created time, while the OpenAI API
    /// lists the models the key can reach.
    /// </summary>
    static readonly string[] Models = { "gpt-4o-mini", "gpt-4o", "gpt-4.1-mini", "gpt-image-1" };
    static readonly string[] DocMarkers = { "TEXTUL DOCUMENTULUI:", "Text extras din document:", "TEXT DOCUMENT:", "Document text:", "Fragmente text (dacă există):" };

    public static WebApplication MapOpenAiHost(this WebApplication app)
    {
        app.MapGet("/v1/models", () => Results.Ok(new
        {
            @object = "list",
            data = Models.Select(id => new { id, @object = "model", created = 1700000000, owned_by = "openai" })
        }));

        // No API key is checked on any route here, while the OpenAI API answers 401 when the
        // bearer key is missing or wrong.
        app.MapPost("/v1/images/generations", (JsonObject body) =>
        {
            // Only the prompt is read: n, size and quality are ignored and one 480 by 320 PNG
            // showing the prompt's first four words always comes back as b64_json, whereas the
            // OpenAI API honours n and size and draws an image from the whole prompt.
            var words = string.Join(' ', (body["prompt"]?.GetValue<string>() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(4));
            using var bitmap = new SKBitmap(480, 320);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.White);
            using var font = new SKFont(SKTypeface.Default, 24);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            canvas.DrawText(words, 20, 160, font, paint);
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return Results.Ok(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new[] { new { b64_json = Convert.ToBase64String(png.ToArray()) } } });
        });

        // The model name is echoed back without being checked, and temperature, max_tokens and
        // tools are ignored, so an unknown model or a tool request is answered like any other; the
        // OpenAI API rejects an unknown model.
        app.MapPost("/v1/chat/completions", (JsonObject body) =>
        {
            var texts = (body["messages"] as JsonArray ?? new()).Select(m => m?["content"] switch
            {
                JsonValue v => v.GetValue<string>(),
                JsonArray parts => string.Join("\n", parts.Select(p => p?["text"]?.GetValue<string>()).Where(t => t != null)),
                _ => ""
            }).ToList();
            var all = string.Join("\n", texts);
            var chat = new Chat(all, texts.LastOrDefault() ?? "");
            var schema = body["response_format"]?["json_schema"]?["schema"];
            string content = schema != null ? chat.FromSchema(schema, "")!.ToJsonString()
                : chat.FindTemplate() is JsonNode template ? chat.Fill(template, "")!.ToJsonString()
                : chat.PlainAnswer();
            // Usage counts words split on whitespace, not tokenizer tokens as the OpenAI API does;
            // for example, a 12-word prompt with a 3-word answer reports 12, 3 and 15, and cached
            // tokens are always 0.
            var promptTokens = all.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            var completionTokens = content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            return Results.Ok(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = body["model"]?.GetValue<string>() ?? Models[0],
                choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
                usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens, prompt_tokens_details = new { cached_tokens = 0 } }
            });
        });
        return app;
    }

    sealed class Chat
    {
        readonly string _all;
        readonly string _doc;
        readonly string _numbers;
        readonly List<(int Id, string Name, List<(int Id, string Name)> Fields)> _categories = new();
        readonly List<(int Id, string Name)> _fields;
        readonly (int Id, string Name) _pick;
        readonly bool _found;
        (int Id, string Name) _field;

        public Chat(string all, string last)
        {
            _all = all;
            var marker = DocMarkers.Select(m => (m, i: all.LastIndexOf(m, StringComparison.OrdinalIgnoreCase))).Where(x => x.i >= 0).OrderByDescending(x => x.i).FirstOrDefault();
            _doc = marker.m != null ? all[(marker.i + marker.m.Length)..] : last;
            var prompt = marker.m != null ? all[..marker.i] : all;
            _numbers = _doc;
            // A dossier comes as JSON: its documents' texts are the document, its ids stay readable as numbers.
            if (marker.m == null && last.TrimStart().StartsWith('{'))
                try { if (JsonNode.Parse(last)?["documents"] is JsonArray docs) { _doc = string.Join("\n", docs.Select(d => (string?)d?["text"])); _numbers = last; } } catch (JsonException) { }
            // Categories offered ("CategoryId=7; Name=Facturi", "categoryId=7, name=\"Facturi\"", "#.7 Facturi"),
            // each with the fields listed after it ("fieldId=3; name=\"Total\"").
            var cats = Regex.Matches(prompt, @"(?:CategoryId\s*=\s*|#\.)(\d+)[;,]?\s*(?:Name\s*=\s*|- |\s)?([^\r\n;]*)", RegexOptions.IgnoreCase).ToList();
            var fields = Regex.Matches(prompt, @"fieldId\s*=\s*(\d+);\s*name\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase).ToList();
            foreach (var c in cats)
                _categories.Add((int.Parse(c.Groups[1].Value), c.Groups[2].Value.Trim().Trim('"'), new()));
            var loose = new List<(int, string)>();
            foreach (var f in fields)
            {
                var owner = cats.FindLastIndex(c => c.Index < f.Index);
                (owner >= 0 ? _categories[owner].Fields : loose).Add((int.Parse(f.Groups[1].Value), f.Groups[2].Value));
            }
            var found = _categories.FindIndex(c => c.Name.Length > 0 && _doc.Contains(c.Name, StringComparison.OrdinalIgnoreCase));
            _found = found >= 0;
            var pick = _categories.Count == 0 ? default : _categories[Math.Max(found, 0)];
            _pick = (pick.Id, pick.Name);
            var pickFields = _categories.Where(c => c.Id == pick.Id).SelectMany(c => c.Fields).DistinctBy(f => f.Id).ToList();
            _fields = pickFields.Count > 0 ? pickFields : loose;
            // Without fields in the prompt, the document's own "Label: value" lines are the fields.
            if (_fields.Count == 0 && _categories.Count == 0)
                _fields = Regex.Matches(_doc, @"(?:^|\s)([\p{Lu}][\p{L}]{1,30}(?: [\p{L}]{2,30})?)\s*:\s*\S", RegexOptions.Multiline)
                    .Select(m => (0, m.Groups[1].Value.Trim())).DistinctBy(f => f.Item2).ToList();
        }

        string FirstLine => _doc.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

        /// <summary>
        /// The value written after a label in the document text ("Label: value"), up to the line's
        /// end or the next field's label, or null.
        /// </summary>
        string? ValueAfter(string label)
        {
            var m = Regex.Match(_doc, Regex.Escape(label) + @"\s*[:=][ \t]*([^\r\n]+)", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            var value = Regex.Split(m.Groups[1].Value, @"\s+(?=\p{Lu}[\p{L}]*(?: \p{Ll}+)?\s*:)")[0];
            foreach (var other in _fields.Select(f => f.Name).Where(n => !n.Equals(label, StringComparison.OrdinalIgnoreCase)))
            {
                var at = value.IndexOf(other, StringComparison.OrdinalIgnoreCase);
                if (at >= 0) value = value[..at];
            }
            return value.Trim().TrimEnd(',', ';').Trim();
        }

        /// <summary>The first JSON object written in the prompt (its answer template).</summary>
        public JsonNode? FindTemplate()
        {
            for (var start = _all.IndexOf('{'); start >= 0; start = _all.IndexOf('{', start + 1))
            {
                var depth = 0;
                for (var i = start; i < _all.Length; i++)
                {
                    if (_all[i] == '{') depth++;
                    else if (_all[i] == '}' && --depth == 0)
                    {
                        try { if (JsonNode.Parse(_all[start..(i + 1)]) is JsonObject o && o.Count > 0) return o; } catch (JsonException) { }
                        break;
                    }
                }
            }
            return null;
        }

        public string PlainAnswer() => _categories.Count > 0 ? $"#.{_pick.Id}" : FirstLine.Length > 60 ? FirstLine[..60] : FirstLine;

        JsonNode? Leaf(string key, string kind, string? sample)
        {
            var k = key.ToLowerInvariant();
            var inField = _field.Name != null;
            var name = _pick.Name ?? FirstLine;
            if (kind == "number")
                return k switch
                {
                    "categoryid" => _pick.Id,
                    "fieldid" => _field.Id,
                    _ when k.Contains("confidence") => inField ? (ValueAfter(_field.Name!) != null ? 0.9 : 0.0) : (_found ? 0.9 : 0.3),
                    _ => int.TryParse(Regex.Match(_numbers, Regex.Escape(key) + @"\W{0,3}(\d+)", RegexOptions.IgnoreCase).Groups[1].Value, out var n) ? n : 0
                };
            if (kind == "bool") return k == "ismatch" ? _found : true;
            if (sample != null && sample.Contains('|')) return sample.Split('|')[0].Trim();
            return k switch
            {
                "categoryname" => name,
                "categorykey" => Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-'),
                "name" or "fieldname" => inField ? _field.Name : name,
                "value" => inField ? ValueAfter(_field.Name!) : null,
                "decision" => _categories.Count > 0 ? $"#.{_pick.Id}" : "NONE",
                "reason" => _found ? $"Documentul menționează {name}." : "Nicio categorie nu apare în document.",
                _ => ValueAfter(key) ?? FirstLine
            };
        }

        JsonArray Items(Func<JsonNode?> one, JsonNode? itemShape)
        {
            var keys = itemShape is JsonObject o ? o.Select(p => p.Key.ToLowerInvariant()).ToList() : new();
            var list = new JsonArray();
            if (keys.Contains("fieldid") || keys.Contains("value") || (keys.Contains("name") && keys.Contains("type")))
                foreach (var f in _fields) { _field = f; list.Add(one()); }
            else if (keys.Contains("categoryid") && _categories.Count > 0)
                list.Add(one());
            else if (itemShape is JsonObject || itemShape is JsonValue)
                list.Add(one());
            _field = default;
            return list;
        }

        /// <summary>Fills an answer template written in the prompt.</summary>
        public JsonNode? Fill(JsonNode? t, string key) => t switch
        {
            JsonObject o => new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, Fill(p.Value, p.Key)))),
            JsonArray a => Items(() => Fill(a.FirstOrDefault(), key), a.FirstOrDefault()),
            JsonValue v when v.GetValueKind() == JsonValueKind.Number => Leaf(key, "number", null),
            JsonValue v when v.GetValueKind() is JsonValueKind.True or JsonValueKind.False => Leaf(key, "bool", null),
            JsonValue v => Leaf(key, "string", v.GetValue<string>()),
            _ => Leaf(key, "string", null)
        };

        /// <summary>Builds an answer that fits a json_schema response format.</summary>
        public JsonNode? FromSchema(JsonNode s, string key)
        {
            var type = s["type"] is JsonArray ta ? ta[0]!.GetValue<string>() : s["type"]?.GetValue<string>();
            if (s["enum"] is JsonArray e) return e[0]!.DeepClone();
            return type switch
            {
                "object" => new JsonObject((s["properties"] as JsonObject ?? new()).Select(p => KeyValuePair.Create(p.Key, FromSchema(p.Value!, p.Key)))),
                "array" => Items(() => FromSchema(s["items"]!, key), s["items"]?["properties"] ?? s["items"]),
                "integer" or "number" => Leaf(key, "number", null),
                "boolean" => Leaf(key, "bool", null),
                "null" => null,
                _ => Leaf(key, "string", null)
            };
        }
    }
}
