// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net.Utils
{
    /// <summary>Null and emptiness checks.</summary>
    public static class TypeExtension
    {
        /// <summary>True for null or "".</summary>
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>True for null, "" or only white space.</summary>
        public static bool IsBlank(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>True when the array is null or empty, or any element is invalid.</summary>
        public static bool IsInvalid(this object[] values)
        {
            if (values == null || values.Length == 0) return true;
            foreach (var value in values)
            {
                if (IsInvalid(value)) return true;
            }
            return false;
        }

        /// <summary>True when any of the values is invalid.</summary>
        public static bool IsInvalid(object first, object second, object third)
        {
            return IsInvalid(first) || IsInvalid(second) || IsInvalid(third);
        }

        /// <summary>True for null and for an empty string.</summary>
        public static bool IsInvalid(object value)
        {
            return value == null || (value is string text && text.Length == 0);
        }
    }
}
