/*
 * Pushes values from an IBindingContext into a public property of a target object found by
 * reflection, and in TwoWay mode copies that property back into the context. UpdateTarget takes
 * one of two routes: when Template is set, BindingParser parses it into a BindingTemplate that
 * renders a whole string; otherwise the single Path is read and optionally passed through
 * StringFormat. Each route keeps its own last written value and skips the reflection write when
 * the new value is equal. Conversion and setter exceptions are swallowed.
 */
using Torlavan.Api.UI;
using System.Reflection;

namespace Torlavan.Engine.UI.DataBinding
{
    public class Binding
    {
        /// <summary>
        /// Parsed on the first templated update and kept from then on, so reassigning Template
        /// later still renders the first parsed segments.
        /// </summary>
        private BindingTemplate _compiledTemplate;
        private object _lastRenderedValue;
        private object _lastSimpleValue;

        public BindingMode Mode { get; set; }

        public string Path { get; set; } = "";

        public string StringFormat { get; set; } = "";

        public string Template { get; set; }

        public object TargetObject { get; set; }

        public PropertyInfo TargetProperty { get; set; }

        public Binding(object target, string targetPropertyName, string path, BindingMode mode = BindingMode.OneWay)
        {
            TargetObject = target;
            var type = target.GetType();
            var prop = type.GetProperty(targetPropertyName);
            if (prop == null)
                throw new System.ArgumentException($"Property {targetPropertyName} not found on {type.Name}");

            TargetProperty = prop;
            Path = path;
            Mode = mode;
        }

        public void UpdateTarget(IBindingContext context)
        {
            if (!string.IsNullOrWhiteSpace(Template))
            {
                _compiledTemplate ??= BindingParser.ParseTemplate(Template);
                var rendered = _compiledTemplate.Render(context);
                if (Equals(_lastRenderedValue, rendered))
                    return;

                // Recorded before the write is attempted, so if conversion fails the same rendered
                // text is not tried again until the render changes.
                _lastRenderedValue = rendered;
                try
                {
                    var converted = ConvertValue(rendered, TargetProperty.PropertyType);
                    TargetProperty.SetValue(TargetObject, converted);
                }
                catch { }
                return;
            }

            var val = context.GetValue(Path);
            // Formatting happens before the equality check, so the cache holds the formatted
            // string; for example "{0:N0}" with 1234 gives "1,234" in an en-US culture.
            if (!string.IsNullOrEmpty(StringFormat) && val != null)
            {
                val = string.Format(StringFormat, val);
            }

            if (Equals(_lastSimpleValue, val)) return;

            // For string targets, a null or empty incoming value never overwrites existing
            // non-empty text, and the cache is left alone. A target showing "Ready" stays "Ready",
            // and a later non-empty value still counts as a change.
            if (TargetProperty.PropertyType == typeof(string))
            {
                var valueText = val as string ?? val?.ToString();
                if (string.IsNullOrEmpty(valueText))
                {
                    var current = TargetProperty.GetValue(TargetObject) as string;
                    if (!string.IsNullOrEmpty(current))
                    {
                        return;
                    }
                }
            }

            _lastSimpleValue = val;
            try
            {
                var converted = ConvertValue(val, TargetProperty.PropertyType);
                TargetProperty.SetValue(TargetObject, converted);
            }
            catch { }
        }

        public void UpdateSource(IBindingContext context)
        {
            if (Mode != BindingMode.TwoWay) return;
            var val = TargetProperty.GetValue(TargetObject);
            context.SetValue(Path, val);
        }

        /// <summary>
        /// Null passes through, and values already of the target type are returned as they are.
        /// Nullable types are unwrapped. Enums are parsed case-insensitively from text or built
        /// from numbers. Anything else goes to Convert.ChangeType, which throws for unsupported
        /// pairs.
        /// </summary>
        private object ConvertValue(object value, System.Type targetType)
        {
            if (value == null) return null;
            if (targetType.IsInstanceOfType(value)) return value;

            if (targetType == typeof(string)) return value.ToString();

            var underlyingType = System.Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (underlyingType.IsEnum)
                return value is string enumText
                    ? System.Enum.Parse(underlyingType, enumText, true)
                    : System.Enum.ToObject(underlyingType, value);

            return System.Convert.ChangeType(value, underlyingType);
        }
    }
}
