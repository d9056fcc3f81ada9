/*
 * Turns a review cell's display text back into its plain value. It trims, repeatedly strips a
 * leading marker symbol followed by whitespace, and maps the placeholders VUOTO, NON ESISTE and
 * NON ASSEGNATO to an empty string.
 */
namespace VALVINO
{
  static class ReviewCellText
  {
    internal static string Clean(string value)
    {
      if (string.IsNullOrWhiteSpace(value)) {
        return "";
      }
      string clean = value.Trim();
      while (clean.Length > 1 && (clean[0] == '\u2713' || clean[0] == '\u270E' || clean[0] == '\u2715')
        && char.IsWhiteSpace(clean[1])) {
        clean = clean.Substring(1).TrimStart();
      }
      return clean.Equals("VUOTO", System.StringComparison.OrdinalIgnoreCase)
        || clean.Equals("NON ESISTE", System.StringComparison.OrdinalIgnoreCase)
        || clean.Equals("NON ASSEGNATO", System.StringComparison.OrdinalIgnoreCase)
        ? "" : clean;
    }
  }
}
