/*
 * Rejects a null or empty value with a fill-in message and accepts everything else,
 * whitespace-only text included.
 */
using System.Windows.Controls;

namespace ZenteTia.ValidationRules
{
    public class TextBoxBlanklChkRule : ValidationRule
    {
        public override ValidationResult Validate(object value, 
            System.Globalization.CultureInfo cultureInfo)
        {
            if (((string)value ?? "").Length == 0)
            {
                return new ValidationResult(false, "여기를 채워주세요.");
            }

            return ValidationResult.ValidResult;
        }
    }
}
