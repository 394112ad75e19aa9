/*
 * Turns a template string into an ordered list of literal and placeholder segments wrapped in a
 * BindingTemplate. ParseTemplate copies characters into a literal buffer and flushes that buffer
 * whenever a '{' opens a placeholder. TryParsePlaceholder then turns the inner text into a
 * normalized path and an optional format taken after the last colon. Inner text that cannot be
 * parsed is put back as literal text instead of raising an error, so malformed braces show up
 * verbatim in the rendered output.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Torlavan.Engine.UI.DataBinding
{
    public readonly record struct BindingPlaceholder(string Path, string Format);

    public static class BindingParser
    {
        public static BindingTemplate ParseTemplate(string template)
        {
            if (template == null)
                throw new ArgumentNullException(nameof(template));

            var segments = new List<BindingTemplateSegment>();
            var buffer = new StringBuilder();

            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];
                if (c != '{')
                {
                    buffer.Append(c);
                    continue;
                }

                if (buffer.Length > 0)
                {
                    segments.Add(BindingTemplateSegment.Literal(buffer.ToString()));
                    buffer.Clear();
                }

                // A placeholder ends at the first '}' after its '{'. Braces cannot be escaped or
                // nested.
                int closeIndex = template.IndexOf('}', i + 1);
                // An unclosed brace turns the rest of the template into literal text. "Hi {Name"
                // yields the literals "Hi " and "{Name".
                if (closeIndex < 0)
                {
                    buffer.Append(template.AsSpan(i));
                    break;
                }

                string rawPlaceholder = template.Substring(i + 1, closeIndex - i - 1).Trim();
                // "{}" or "{   }" is kept as the literal text "{}".
                if (rawPlaceholder.Length == 0)
                {
                    buffer.Append("{}");
                    i = closeIndex;
                    continue;
                }

                // Rejected placeholders come back trimmed. "{ Title }" has no dot, so it renders
                // as the literal "{Title}".
                if (!TryParsePlaceholder(rawPlaceholder, out var placeholder))
                {
                    buffer.Append('{').Append(rawPlaceholder).Append('}');
                    i = closeIndex;
                    continue;
                }

                segments.Add(BindingTemplateSegment.FromPlaceholder(placeholder));
                i = closeIndex;
            }

            if (buffer.Length > 0)
                segments.Add(BindingTemplateSegment.Literal(buffer.ToString()));

            return new BindingTemplate(segments);
        }

        private static bool TryParsePlaceholder(string inner, out BindingPlaceholder placeholder)
        {
            placeholder = default;
            string work = inner.Trim();

            // With "Sys:", the text is split at its last colon, so "Sys:Date:yyyy" gives path
            // "Sys.Date" and format "yyyy". For that reason a format in this form cannot contain a
            // colon.
            if (work.StartsWith("Sys:", StringComparison.OrdinalIgnoreCase))
            {
                work = work.Substring("Sys:".Length);
                string systemFormat = null;
                int systemFormatSep = work.LastIndexOf(':');
                if (systemFormatSep > 0)
                {
                    systemFormat = work.Substring(systemFormatSep + 1).Trim();
                    work = work.Substring(0, systemFormatSep).Trim();
                    if (systemFormat.Length == 0) systemFormat = null;
                }

                if (work.Length == 0)
                    return false;

                placeholder = new BindingPlaceholder($"Sys.{work}", systemFormat);
                return true;
            }

            if (work.StartsWith("Sys.", StringComparison.OrdinalIgnoreCase))
            {
                work = work.Substring("Sys.".Length).Trim();
                if (work.Length == 0) return false;
                placeholder = new BindingPlaceholder($"Sys.{work}", null);
                return true;
            }

            // An optional "Entity:" or "Entity." prefix is dropped case-insensitively, so
            // "Entity:Player.Hp" and "Player.Hp" produce the same path.
            string lookup = inner;
            if (lookup.StartsWith("Entity:", StringComparison.OrdinalIgnoreCase))
            {
                lookup = lookup.Substring("Entity:".Length);
            }
            else if (lookup.StartsWith("Entity.", StringComparison.OrdinalIgnoreCase))
            {
                lookup = lookup.Substring("Entity.".Length);
            }

            string format = null;
            // A colon at index 0 is not a separator. "Player.Gold:N0" gives path "Player.Gold" and
            // format "N0".
            int formatSeparator = lookup.LastIndexOf(':');
            if (formatSeparator > 0)
            {
                format = lookup.Substring(formatSeparator + 1).Trim();
                lookup = lookup.Substring(0, formatSeparator).Trim();
                if (format.Length == 0)
                    format = null;
            }

            // The lookup needs a dot that is neither first nor last. "Gold" and "Player." are
            // rejected, and "Player . Gold" is normalized to "Player.Gold".
            int dot = lookup.IndexOf('.');
            if (dot <= 0 || dot == lookup.Length - 1)
                return false;

            var entityId = lookup.Substring(0, dot).Trim();
            var path = lookup.Substring(dot + 1).Trim();
            if (entityId.Length == 0 || path.Length == 0)
                return false;

            string normalizedPath = $"{entityId}.{path}";
            placeholder = new BindingPlaceholder(normalizedPath, format);
            return true;
        }
    }
}
