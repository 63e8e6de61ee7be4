/*
 * Fails validation with "This field is required" when the value is null or its string form is
 * empty; whitespace-only text still passes.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Validation class for required fields
    /// </summary>
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);

            // Null becomes empty text so the ToString call below cannot throw.
            if (value == null)
                value = string.Empty;

            if (value.ToString().Length <= 0)
                result = new ValidationResult(false, "This field is required");

            return result;
        }
    }
}
