/*
 * Renders a parsed template against an IBindingContext. Literal segments are copied unchanged.
 * Each placeholder path is read from the context: null values add nothing, and other values are
 * written with their format string or with ToString.
 */
using Torlavan.Api.UI;
using System;
using System.Collections.Generic;
using System.Text;

namespace Torlavan.Engine.UI.DataBinding
{
    public sealed class BindingTemplate
    {
        private readonly IReadOnlyList<BindingTemplateSegment> _segments;

        public BindingTemplate(IReadOnlyList<BindingTemplateSegment> segments)
        {
            _segments = segments ?? throw new ArgumentNullException(nameof(segments));
        }

        public IReadOnlyList<BindingTemplateSegment> Segments => _segments;

        public string Render(IBindingContext context)
        {
            var output = new StringBuilder();

            for (int i = 0; i < _segments.Count; i++)
            {
                var segment = _segments[i];
                if (segment.Kind == BindingTemplateSegmentKind.Literal)
                {
                    output.Append(segment.LiteralText);
                    continue;
                }

                var placeholder = segment.Placeholder;
                var value = context.GetValue(placeholder.Path);
                // A missing value drops only its placeholder, so "Gold: {P.Gold}" renders as
                // "Gold: ".
                if (value == null)
                    continue;

                if (!string.IsNullOrWhiteSpace(placeholder.Format))
                {
                    // Builds a composite format such as "{0:N0}" and applies it in the current
                    // culture; a format string.Format rejects throws FormatException from Render.
                    output.Append(string.Format($"{{0:{placeholder.Format}}}", value));
                }
                else
                {
                    output.Append(value.ToString());
                }
            }

            return output.ToString();
        }
    }
}
